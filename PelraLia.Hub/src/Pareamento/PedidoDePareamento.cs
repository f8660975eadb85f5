namespace PelraLia.Hub.Pareamento;

/// <summary>
/// O pedido que o Hub faz para parear-se com a nuvem.
/// </summary>
public sealed record PedidoDePareamento(
    string Codigo,
    string ChavePublica,
    string NomeDoComputador,
    string VersaoDoConector,
    int Protocolo);

/// <summary>
/// A identidade da loja, como a nuvem a entregou.
/// </summary>
public sealed record IdentidadeRecebida(
    string HubId,
    string TenantId,
    string LojaId,
    string NomeDaLoja,
    string FusoDaLoja,
    DateTimeOffset PareadoEm,
    DateTimeOffset HoraDoServidor);
