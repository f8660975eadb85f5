namespace PelraLia.Hub.Tef;

/// <summary>
/// A venda TEF que o cancelamento desfaz, como a nuvem a devolve no aceite do início: o NSU, o valor e o
/// carimbo do provedor.
/// </summary>
public sealed record OriginalDoCancelamento(string Nsu, decimal Valor, string? DataHoraDoProvedor);
