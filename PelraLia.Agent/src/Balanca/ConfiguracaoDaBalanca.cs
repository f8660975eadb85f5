namespace PelraLia.Agent.Balanca;

/// <summary>
/// A balança escolhida: a porta, o protocolo, a velocidade e as casas
/// decimais do peso.
/// </summary>
public sealed record ConfiguracaoDaBalanca(
    string Porta, string Protocolo, int Velocidade = 9600, int CasasDecimais = 3)
{
    /// <summary>As velocidades que a escolha aceita.</summary>
    public static readonly IReadOnlyList<int> Velocidades =
        [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];

    /// <summary>O nome da balança na tela: o fabricante e a porta.</summary>
    public string Rotulo => ProtocolosDaBalanca.Rotulo(Protocolo) + " em " + Porta;

    /// <summary>O motivo de a escolha não valer; nulo quando ela vale.</summary>
    public string? Problema()
    {
        // The 60-character cap keeps an arbitrary string out of the port name.
        if (string.IsNullOrWhiteSpace(Porta) || Porta.Length > 60)
            return "a porta da balança não foi escolhida";
        // The protocol name is compared case-sensitively, so "toledo" fails here.
        if (!ProtocolosDaBalanca.Conhece(Protocolo))
            return $"o protocolo {Protocolo} não existe neste Conector (só {string.Join(", ", ProtocolosDaBalanca.Nomes)})";
        // Only the listed standard rates pass; any other number, including 0, is refused.
        if (!Velocidades.Contains(Velocidade))
            return $"a velocidade {Velocidade} não é uma das aceitas ({string.Join(", ", Velocidades)})";
        // At most 3 places, matching the default, so the weight never goes below grams.
        if (CasasDecimais is < 0 or > 3)
            return "as casas decimais vão de 0 a 3";
        return null;
    }
}
