namespace PelraLia.Hub.Tef;

/// <summary>
/// O pedido aceito: a tentativa como está agora e se o pedido repetiu um já gravado sob a mesma chave.
/// </summary>
public sealed record AceiteDoPedido(TentativaTef Tentativa, bool Repetido);
