using System.Text.Json.Nodes;

namespace PelraLia.Hub.Tef;

/// <summary>O pedido de cancelamento de uma venda TEF, já lido do request.</summary>
public sealed record PedidoDeCancelamentoTef
{
    public required string IdempotencyKey { get; init; }
    public required string TerminalId { get; init; }

    /// <summary>O pagamento TEF que se cancela: o operationId da venda.</summary>
    public required string PagamentoId { get; init; }

    public string? AutorizacaoDoGerenteId { get; init; }

    internal void Validar()
    {
        var erros = new List<string>();
        Regras.Chave(erros, IdempotencyKey);
        Regras.Uuid(erros, TerminalId, "terminalId");
        Regras.Uuid(erros, PagamentoId, "paymentId");
        Regras.Recusar(erros);
    }

    internal JsonObject Conteudo() => new()
    {
        ["kind"] = "CANCELLATION",
        ["terminalId"] = TerminalId,
        ["paymentId"] = PagamentoId,
        ["managerAuthorizationId"] = AutorizacaoDoGerenteId,
    };
}
