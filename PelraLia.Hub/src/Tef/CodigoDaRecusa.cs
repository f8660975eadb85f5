namespace PelraLia.Hub.Tef;

/// <summary>
/// Por que o Hub recusou um pedido de operação de cartão.
/// </summary>
public enum CodigoDaRecusa
{
    /// <summary>
    /// O Hub acabou de abrir o journal e a varredura de abertura ainda não terminou.
    /// Transitório: a operação pode tentar de novo depois.
    /// </summary>
    HubRecuperando,

    /// <summary>
    /// These codes repeat causes listed in MotivoDeTefIndisponivel and EstadoDoHubLocal, seen here
    /// as a refusal to the caller.
    /// </summary>
    HubNaoPareado,

    HubRevogado,

    ProtocoloForaDaJanela,

    PedidoInvalido,

    /// <summary>
    /// Outro payload por cima de um id de operação já conhecido.
    /// </summary>
    ConflitoDeIdempotencia,

    /// <summary>
    /// Uma segunda venda de cartão com a primeira ainda não fechada.
    /// </summary>
    OutraOperacaoEmAberto,

    PendenciaSemDecisao,

    RelogioForaDoLimite,

    PagamentoInvalido,

    PagamentoSemRegistroNaNuvem,

    CancelamentoJaExiste,

    NaoEncontrada,

    EstadoNaoPermite,

    /// <summary>
    /// This is separate from ConflitoDeIdempotencia, which concerns the request payload rather than
    /// a result.
    /// </summary>
    ResultadoDivergente,
}
