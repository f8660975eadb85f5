namespace PelraLia.Agent.Balanca;

/// <summary>
/// Os protocolos seriais de leitura de peso que o Conector conhece.
/// </summary>
public static class ProtocolosDaBalanca
{
    /// <summary>O protocolo Toledo.</summary>
    public const string Toledo = "TOLEDO";

    /// <summary>O protocolo Filizola.</summary>
    public const string Filizola = "FILIZOLA";

    /// <summary>Os nomes que a escolha do cliente aceita.</summary>
    public static readonly IReadOnlyList<string> Nomes = [Toledo, Filizola];

    /// <summary>Se o nome escolhido é um que o Conector sabe falar.</summary>
    public static bool Conhece(string? nome) =>
        nome is not null && Nomes.Contains(nome, StringComparer.Ordinal);

    /// <summary>O nome do fabricante na tela do cliente, não a constante do código.</summary>
    public static string Rotulo(string nome) => nome switch
    {
        Toledo => "Toledo Prix",
        Filizola => "Filizola contínuo",
        _ => nome,
    };

    /// <summary>O protocolo do fabricante que o cliente cadastrou, já com as casas.</summary>
    /// <exception cref="FalhaDaBalanca">O protocolo escolhido não existe neste
    /// Conector (o <c>Codigo</c> é <c>scale_unavailable</c>).</exception>
    public static IProtocoloDeBalanca Criar(ConfiguracaoDaBalanca balanca) => balanca.Protocolo switch
    {
        Toledo => new ProtocoloToledo(balanca.CasasDecimais),
        Filizola => new ProtocoloContinuo(balanca.CasasDecimais),
        _ => throw new FalhaDaBalanca("scale_unavailable",
            $"o protocolo {balanca.Protocolo} não existe neste Conector"),
    };
}
