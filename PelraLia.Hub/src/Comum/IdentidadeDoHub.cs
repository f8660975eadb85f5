namespace PelraLia.Hub.Comum;

/// <summary>
/// Quem este hub é na nuvem (ADR-005 §4.8): a única linha de <c>identidade_do_hub</c>, gravada
/// pelo pareamento.
/// </summary>
public sealed record IdentidadeDoHub
{
    public required string HubId { get; init; }

    public required string TenantId { get; init; }

    public required string LojaId { get; init; }

    /// <summary>O fuso IANA da loja, de onde sai o horário local de cada evento.</summary>
    public required string FusoDaLoja { get; init; }

    /// <summary>Nulo na identidade gravada antes da V2 do journal.</summary>
    public string? NomeDaLoja { get; init; }

    public required DateTimeOffset PareadoEm { get; init; }

    /// <summary>A gestão revogou este hub: nenhum TEF novo começa por aqui.</summary>
    public bool Revogado { get; init; }
}
