namespace PelraLia.Hub.Tef;

/// <summary>
/// Onde sai a via do cliente deste caixa, como a nuvem a informa no aceite do início.
/// </summary>
public sealed record ImpressoraDoCaixa(string Nome, int LarguraDoPapelMm);
