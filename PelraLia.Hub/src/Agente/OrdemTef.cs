using System.Text.Json.Nodes;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Tef;

namespace PelraLia.Hub.Agente;

/// <summary>
/// A ordem que o caixa entrega ao Agente para operar o cartão.
/// </summary>
public sealed record OrdemTef
{
    /// <summary>
    /// Envelope ids sit outside Corpo, so they never enter the PayloadHash; reusing them with
    /// another body changes only the hash.
    /// </summary>
    public required string OperationId { get; init; }
    public required string DeviceOperationId { get; init; }

    /// <summary>
    /// Every business field below goes into Corpo and so into the hash; changing any of them, even
    /// Provedor, changes PayloadHash.
    /// </summary>
    public required TipoDeOperacaoTef Funcao { get; init; }

    /// <summary>Qual provedor opera.</summary>
    public string Provedor { get; init; } = Vocabulario.ProvedorElgin;
    /// <summary>
    /// Written as text through Dinheiro.Texto, which keeps the hashed form of the value in one
    /// place.
    /// </summary>
    public required decimal Valor { get; init; }

    /// <summary>
    /// Optional fields are still written as explicit nulls, so the keys of the hashed body are the
    /// same whether a field is set or not.
    /// </summary>
    public FormaTef? Forma { get; init; }
    public int? Parcelas { get; init; }
    public FinanciamentoTef? Financiamento { get; init; }

    /// <summary>A transação original, quando a função a referencia.</summary>
    public OriginalDoCancelamento? Original { get; init; }

    /// <summary>Só os campos de negócio, sem as ids do envelope nem o hash.</summary>
    public JsonObject Corpo() => new()
    {
        ["function"] = Vocabulario.Texto(Funcao),
        ["provider"] = Provedor,
        ["amount"] = Dinheiro.Texto(Valor),
        ["form"] = Forma is { } f ? Vocabulario.Texto(f) : null,
        ["installments"] = Parcelas,
        ["financing"] = Financiamento is { } fi ? Vocabulario.Texto(fi) : null,
        ["original"] = Original is { } o ? new JsonObject
        {
            ["nsu"] = o.Nsu,
            ["providerLocalDateTime"] = o.DataHoraDoProvedor,
        } : null,
    };

    /// <summary>Hash do corpo canônico.</summary>
    public string PayloadHash => TextoCanonico.Hash(Corpo());

    /// <summary>A ordem montada: envelope, payload e o hash dele.</summary>
    public JsonObject ParaJson() => new()
    {
        ["operationId"] = OperationId,
        ["deviceOperationId"] = DeviceOperationId,
        ["protocolVersion"] = 1,
        ["payloadHash"] = PayloadHash,
        ["order"] = Corpo(),
    };
}
