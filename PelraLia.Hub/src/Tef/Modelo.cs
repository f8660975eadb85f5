/*
 * Models a TEF attempt at this till and the sale request that starts one. TentativaTef holds the
 * attempt's identifiers, amounts, state, outcome details, receipt and printing data, and
 * timestamps; whether it is still open is derived from its state alone. PedidoDeVendaTef checks a
 * request by gathering all errors into one list and passing it to Regras.Recusar in a single call.
 * Conteudo then turns the request into a JSON object tagged as a SALE.
 */
using System.Text.Json.Nodes;
using PelraLia.Hub.Comum;

namespace PelraLia.Hub.Tef;

/// <summary>A tentativa de TEF neste caixa, que é a face que a API mostra.</summary>
public sealed record TentativaTef
{
    public required string OperationId { get; init; }
    public required TipoDeOperacaoTef Tipo { get; init; }
    public required string PagamentoId { get; init; }
    public required string TerminalId { get; init; }
    public string? VendaId { get; init; }

    /// <summary>O número da ordem no agente, a chave da operação no Conector.</summary>
    public required string DeviceOperationId { get; init; }

    /// <summary>
    /// Defaults to Vocabulario.ProvedorElgin whenever the initializer does not set it.
    /// </summary>
    public string Provedor { get; init; } = Vocabulario.ProvedorElgin;
    public decimal? Valor { get; init; }
    public FormaTef? Forma { get; init; }
    public int? Parcelas { get; init; }
    public FinanciamentoTef? Financiamento { get; init; }

    public required EstadoDaTentativa Estado { get; init; }

    /// <summary>Recusa legível – erro de requisição, em geral. Só é preenchido em Refused.</summary>
    public CodigoEMensagem? Recusa { get; init; }
    public CodigoEMensagem? Falha { get; init; }

    public RegistroTef? Registro { get; init; }
    public EvidenciaDoAgente? EvidenciaDoAgente { get; init; }
    public string? Motivo { get; init; }

    /// <summary>Só o cancelamento de venda carrega o original. Devolução e desfazimento não pedem nada a mais.</summary>
    public OriginalDoCancelamento? Original { get; init; }

    public ImpressoraDoCaixa? Impressora { get; init; }
    public string? TrabalhoDaViaDoCliente { get; init; }
    public bool ViaEntregue { get; init; }
    public bool AckAoAgente { get; init; }
    public string? ConferirPelaNuvem { get; init; }

    public DecisaoRecusada? DecisaoRecusada { get; init; }

    public required DateTimeOffset CriadaEm { get; init; }
    public required DateTimeOffset AtualizadaEm { get; init; }

    internal string PayloadHash { get; init; } = "";
    internal string? ResultadoHash { get; init; }

    public bool EmAberto => EstadoAberto(Estado);

    /// <summary>
    /// Static so it can be applied to a bare state value as well as through EmAberto. Exactly six
    /// states count as open, Unknown among them; any other value counts as closed.
    /// </summary>
    public static bool EstadoAberto(EstadoDaTentativa e) => e is
        EstadoDaTentativa.Created or EstadoDaTentativa.Started or EstadoDaTentativa.AwaitingCustomer
        or EstadoDaTentativa.AuthorizedPendingCommit or EstadoDaTentativa.Confirming
        or EstadoDaTentativa.Unknown;
}

/// <summary>O pedido de venda, já lido do request e ainda sem definição da Elgin.</summary>
public sealed record PedidoDeVendaTef
{
    public required string IdempotencyKey { get; init; }
    public required string TerminalId { get; init; }
    public required string VendaId { get; init; }
    public required decimal Valor { get; init; }
    public required FormaTef Forma { get; init; }
    public int? Parcelas { get; init; }
    public FinanciamentoTef? Financiamento { get; init; }

    internal void Validar()
    {
        // Every rule below adds to this list instead of stopping, so one call reports all problems
        // together.
        var erros = new List<string>();
        Regras.Chave(erros, IdempotencyKey);
        Regras.Uuid(erros, TerminalId, "terminalId");
        Regras.Uuid(erros, VendaId, "saleId");
        Regras.ValorPositivo(erros, Valor);

        if (Forma == FormaTef.CreditoParcelado)
        {
            // Null or out-of-range values fail: Parcelas 1 or null adds the error, while 12
            // passes. Financiamento stays optional in this branch.
            if (Parcelas is not (>= 2 and <= 99))
                erros.Add("installments: o credito parcelado tem de 2 a 99 parcelas");
        }
        else if (Parcelas is not null || Financiamento is not null)
        {
            // For any other form, sending either field is an error, so a non-installment request
            // with Parcelas = 1 is refused.
            erros.Add("installments/financing: so no credito parcelado");
        }

        Regras.Recusar(erros);
    }

    /// <summary>
    /// Absent installments or financing still appear as keys, holding JSON null. The amount goes
    /// through Dinheiro.Texto rather than as a JSON number.
    /// </summary>
    internal JsonObject Conteudo() => new()
    {
        ["kind"] = "SALE",
        ["terminalId"] = TerminalId,
        ["saleId"] = VendaId,
        ["amount"] = Dinheiro.Texto(Valor),
        ["form"] = Vocabulario.Texto(Forma),
        ["installments"] = Parcelas,
        ["financing"] = Financiamento is { } f ? Vocabulario.Texto(f) : null,
    };
}
