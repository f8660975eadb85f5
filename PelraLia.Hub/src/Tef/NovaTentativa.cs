using System.Text.Json.Nodes;

namespace PelraLia.Hub.Tef;

/// <summary>
/// O que deve existir antes de a maquininha tocar a conversa: aquilo sem o qual o
/// pagamento não se reconhece na volta, não decide a receita e não permite começar a
/// mesma venda de novo. A chave de idempotência e a impressão do pedido não são
/// parâmetros deste caso: nascem aqui.
/// </summary>
internal sealed record NovaTentativa
{
    public required string OperationId { get; init; }

    public required TipoDeOperacaoTef Tipo { get; init; }

    public required string PagamentoId { get; init; }

    public required string TerminalId { get; init; }

    /// <summary>
    /// Optional, so an attempt can be recorded with no sale attached.
    /// </summary>
    public string? VendaId { get; init; }

    /// <summary>
    /// Required like the other identifiers, so an attempt cannot be built without the key that
    /// stops the same sale from starting again.
    /// </summary>
    public required string IdempotencyKey { get; init; }

    /// <summary>
    /// Kept apart from Pedido, which holds neither print, so the hash never sits inside the object
    /// it describes.
    /// </summary>
    public required string PayloadHash { get; init; }

    /// <summary>O pedido fechado, sem as impressões do pedido nem da resposta.</summary>
    public required JsonObject Pedido { get; init; }

    public required string DeviceOperationId { get; init; }

    /// <summary>
    /// Amount, form, installments and financing are all optional; only the required members must be
    /// set to construct the record.
    /// </summary>
    public decimal? Valor { get; init; }

    public FormaTef? Forma { get; init; }

    public int? Parcelas { get; init; }

    public FinanciamentoTef? Financiamento { get; init; }

    public string? AutorizacaoDoGerenteId { get; init; }
}
