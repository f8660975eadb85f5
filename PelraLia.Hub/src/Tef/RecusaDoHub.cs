namespace PelraLia.Hub.Tef;

/// <summary>
/// O Hub recusou um pedido de operação de cartão: o código diz por quê, a mensagem diz ao caixa o
/// que fazer.
/// </summary>
public sealed class RecusaDoHub(CodigoDaRecusa codigo, string mensagem, string? operationId = null) : Exception(mensagem)
{
    public CodigoDaRecusa Codigo { get; } = codigo;

    /// <summary>A operação que causou a recusa (a que ocupa o caixa, a que já tem a chave), quando há uma.</summary>
    public string? OperationId { get; } = operationId;

    /// <summary>Cada campo fora do contrato, quando a recusa vem da validação do pedido.</summary>
    public IReadOnlyList<string>? Problemas { get; init; }
}
