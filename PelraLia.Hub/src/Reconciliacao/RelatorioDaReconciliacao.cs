using PelraLia.Hub.Agente;
using PelraLia.Hub.Tef;
using PelraLia.Hub.Relogio;

namespace PelraLia.Hub.Reconciliacao;

/// <summary>O que o hub achou chegando e como o terminou de resolver.</summary>
public sealed record RelatorioDaReconciliacao
{
    /// <summary>Foi possível conversar com o agente sobre o que ele tinha em mãos.</summary>
    public required bool AgenteRespondeu { get; init; }
    /// <summary>
    /// Null whenever AgenteRespondeu is false.
    /// </summary>
    public required RecuperacaoDoAgente? DoAgente { get; init; }

    /// <summary>Aberturas que estavam sem desfecho e ganharam o deles hoje, com qual foi.</summary>
    public required IReadOnlyList<(string OperationId, EstadoDaTentativa Estado)> Fechadas { get; init; }

    /// <summary>
    /// Aberturas sem desfecho gravado do <c>/iniciar</c>; a resposta da nuvem decide.
    /// </summary>
    public required IReadOnlyList<string> EsperandoANuvem { get; init; }

    /// <summary>Comandos da fila processados de novo.</summary>
    public required int ComandosReenviados { get; init; }

    /// <summary>
    /// Clock situation at the end of reconciliation; ForaDoLimite means new payments cannot start
    /// yet.
    /// </summary>
    public required SituacaoDoRelogio Relogio { get; init; }
}
