namespace PelraLia.Hub.Tef;

/// <summary>
/// A última decisão do gerente sobre este TEF que a nuvem recusou (tabela <c>decisao_recusada</c>): a
/// autorização usada e o motivo da recusa. A mesma autorização não serve de novo para esta operação.
/// </summary>
public sealed record DecisaoRecusada(string AutorizacaoDoGerenteId, CodigoEMensagem Recusa, DateTimeOffset RecusadaEm);
