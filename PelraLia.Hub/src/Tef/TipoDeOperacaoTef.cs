namespace PelraLia.Hub.Tef;

/// <summary>
/// O tipo da operação de cartão: venda ou cancelamento.
/// </summary>
public enum TipoDeOperacaoTef
{
    Venda,
    /// <summary>
    /// CodigoDaRecusa.CancelamentoJaExiste is the refusal when a Cancelamento is already recorded.
    /// </summary>
    Cancelamento,
}
