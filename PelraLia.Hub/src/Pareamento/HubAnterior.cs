namespace PelraLia.Hub.Pareamento;

/// <summary>Uma identidade que foi desta loja e ficou de lado, com o journal que lhe pertencia.</summary>
public sealed record HubAnterior(
    string Pasta,
    string HubId,
    bool JournalLido,
    DateTimeOffset GuardadoEm);
