using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelraLia.Hub.Agente;

// O contrato que o orquestrador do Hub usa para falar com o agente.

/// <summary>
/// O que sobrou de uma troca de pendência com o agente: as que ele entregou, e as que pediu mas não
/// reconheceu. Volta como dado, e não como exceção.
/// </summary>
public sealed record RecuperacaoDoAgente(
    IReadOnlyList<string> Recuperadas,
    IReadOnlyList<string> Desconhecidas
);

/// <summary>
/// Como acabou uma impressão.
/// </summary>
public enum DesfechoDaImpressao
{
    Entregue,
    /// <summary>
    /// A failed print comes back as a value rather than an exception, so callers must check the
    /// result instead of relying on a catch.
    /// </summary>
    Falhou,
}

/// <summary>
/// The order and query calls both return OperacaoNoAgente, so a sale started by OrdenarTef can be
/// read back later through ConsultarTef with its deviceOperationId.
/// </summary>
public interface IClienteDoAgente
{
    /// <summary>
    /// Pede uma operação ao agente.
    /// </summary>
    Task<OperacaoNoAgente> OrdenarTef(OrdemTef ordem, CancellationToken ct);

    /// <summary>Pergunta em que pé está uma operação.</summary>
    Task<OperacaoNoAgente?> ConsultarTef(string deviceOperationId, CancellationToken ct);

    /// <summary>
    /// Pede, de uma vez só, o desfecho de tudo que ficou sem resolver.
    /// </summary>
    Task<RecuperacaoDoAgente> RecuperarPendencias(CancellationToken ct);

    /// <summary>
    /// Manda imprimir o texto do pedido.
    /// </summary>
    Task<DesfechoDaImpressao> ImprimirTexto(ImpressaoDeTexto pedido, CancellationToken ct);
}
