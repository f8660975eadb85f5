using System.Globalization;
using System.Text.RegularExpressions;

namespace PelraLia.Hub.Comum;

/// <summary>
/// O valor em reais como texto do protocolo: ponto e duas casas, como 12.50. O texto entra no
/// hash, por isso sai sempre daqui.
/// </summary>
public static partial class Dinheiro
{
    /// <summary>Arredonda pela regra de <see cref="Money"/> antes de escrever as duas casas.</summary>
    public static string Texto(decimal valor) =>
        Money.Round(valor, Money.MoneyScale).ToString("0.00", CultureInfo.InvariantCulture);

    public static decimal Ler(string texto) =>
        decimal.Parse(texto, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);

    /// <summary>O valor maior que zero na forma que o agente aceita; <c>null</c> fora dela.</summary>
    public static decimal? TentarLerPositivo(string texto) => Positivo().IsMatch(texto) ? Ler(texto) : null;

    /// <summary>
    /// The same pattern as the agent's: up to thirteen integer digits, a dot and exactly two
    /// decimals, no leading zero and no "0.00".
    /// </summary>
    [GeneratedRegex(@"\A(?!0\.00\z)(?:0|[1-9][0-9]{0,12})\.[0-9]{2}\z")]
    private static partial Regex Positivo();
}
