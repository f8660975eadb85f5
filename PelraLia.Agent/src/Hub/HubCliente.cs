using System.Text.Json;
using PelraLia.Hub.Pareamento;
using PelraLia.Hub.Sincronizacao;

namespace PelraLia.Agent.Hub;

/// <summary>
/// Recusa pura do hub na configuração. <see cref="Recusa"/> é a tupla de
/// <see cref="PelraLia.Hub.ApiLocal.ApiLocalDoHub.Indisponivel"/> (status, codigo, linhas) para o agente mapear a uma
/// leitura de domínio.
/// </summary>
public sealed class HubIndisponivel(
    (int Status, string Codigo, IReadOnlyList<string> Linhas) recusa, string mensagem)
    : Exception(mensagem)
{
    /// <summary>
    /// Kept as the raw tuple so callers read status, code and lines without depending on the
    /// internal type.
    /// </summary>
    public (int Status, string Codigo, IReadOnlyList<string> Linhas) Recusa { get; } = recusa;
}

/// <summary>
/// O token do hub da configuração, trocável ao vivo. O motor guarda uma referência estável ao construir o
/// ciclo (no boot); o agente troca o <c>Atual</c> quando a configuração muda (pareou, reparou, revogou) sem
/// religar o loop — e sem o ciclo empurrar uma geração antiga de volta.
/// </summary>
internal sealed class TokenTrocavel : ITokenDoHub
{
    public TokenDoHub? Atual { get; set; }

    public Task<string> Obter(CancellationToken ct)
    {
        // A null Atual means no usable token, so callers get TokenIndisponivel rather than a null
        // reference.
        var corrente = Atual
            ?? throw new TokenIndisponivel("token_unavailable", "a chave do hub não abre neste computador: revogue o hub na gestão e pareie de novo");
        return corrente.Obter(ct);
    }

    /// <summary>
    /// Invalidates only the current generation; with no token there is nothing to invalidate.
    /// </summary>
    public void Invalidar() => Atual?.Invalidar();
}

/// <summary>
/// Observa a última chamada à nuvem: uma falha do caminho (rede, gateway, resposta ilegível) é nuvem
/// indisponível; uma resposta do servidor é nuvem utilizável, feche ou não a janela de comando. O sincronizador
/// traduz essa diferença em <see cref="EfeitoDaResposta"/>, e é o <see cref="UltimaFalhou"/> que decide o
/// impedido do motor.
/// </summary>
internal sealed class NuvemObservada(INuvemDoHub nuvem) : INuvemDoHub
{
    /// <summary>
    /// Volatile so a reader on another thread sees the latest Anotar or Limpar without a lock.
    /// </summary>
    private volatile bool _ultimaFalhou;

    /// <summary>Verdadeiro enquanto a última chamada à nuvem falhou no caminho.</summary>
    public bool UltimaFalhou => _ultimaFalhou;

    public void Anotar(bool deuCerto) => _ultimaFalhou = !deuCerto;

    public void Limpar() => _ultimaFalhou = false;

    public async Task<RespostaDaNuvem> EnviarComando(string envelope, string token, CancellationToken ct)
    {
        var resposta = await nuvem.EnviarComando(envelope, token, ct);
        // Any status below 500 counts as usable, including 4xx refusals; 5xx counts as a path
        // failure. Exceptions skip this line and leave the previous value.
        Anotar(resposta.Status is < 500);
        return resposta;
    }
}
