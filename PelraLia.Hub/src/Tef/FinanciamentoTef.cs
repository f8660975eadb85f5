namespace PelraLia.Hub.Tef;

/// <summary>
/// A modalidade de crédito, ortogonal a <see cref="FormaTef"/> — só vale para crédito.
/// </summary>
public enum FinanciamentoTef
{
    /// <summary>Financiamento pela loja.</summary>
    Loja,

    /// <summary>Financiamento pelo emissor do cartão.</summary>
    Emissor,
}
