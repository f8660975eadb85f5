namespace PelraLia.Agent.Tef;

// Espelha o `record ResultadoTef` do adapter Node — mesmos campos, mesmo motivo de ser tudo opcional.
// O adapter é a primeira camada que fala com o provedor TEF; se ele já normaliza, nada abaixo duplica esse esforço.
public sealed record ResultadoTef
{
    /// <summary>
    /// Only Tipo and Provedor are required; every other field stays null when the provider omits
    /// it, so null means "not reported" rather than zero or empty.
    /// </summary>
    public required TipoDeOperacaoTef Tipo { get; init; }
    public required string Provedor { get; init; }
    public string? Nsu { get; init; }
    public string? CodigoDeControle { get; init; }
    public string? CodigoDeAutorizacao { get; init; }
    public string? NomeDaBandeira { get; init; }
    public string? CnpjDaCredenciadora { get; init; }
    public FormaDoTef? Forma { get; init; }
    public int? Parcelas { get; init; }
    public FinanciamentoTef? Financiamento { get; init; }
    public decimal? Valor { get; init; }
    public DateTimeOffset? DataHora { get; init; }
    public string? UltimosDigitos { get; init; }
    public string? MensagemDoProvedor { get; init; }
    /// <summary>
    /// Customer and store receipt copies are kept apart; either may be null.
    /// </summary>
    public string? ViaDoCliente { get; init; }
    public string? ViaDaLoja { get; init; }
}
