namespace PelraLia.Hub.Tef;

/// <summary>
/// A forma da operação de cartão.
/// </summary>
public enum FormaTef
{
    /// <summary>Débito.</summary>
    Debito,

    /// <summary>Crédito à vista.</summary>
    Credito,

    /// <summary>Crédito parcelado.</summary>
    CreditoParcelado,
}
