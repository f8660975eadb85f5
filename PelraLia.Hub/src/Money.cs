/*
 * Fixed-point money rules: rounding at set scales, line totals, a one-cent fiscal tolerance, and
 * splitting a total across weights. Allocate works in BigInteger units of the chosen scale, so the
 * shares sum exactly to the rounded total.
 */
using System.Numerics;

namespace PelraLia.Hub;

// §8.3 do apêndice de Cupom — espelho byte-a-byte de shared/src/money.ts.
public static class Money
{
    public const string RoundingPolicyVersion = "2026.09-01";

    public const int QtyScale = 4;
    public const int UnitPriceScale = 10;
    public const int MoneyScale = 2;
    public const int RateScale = 4;
    public const int CostScale = 6;

    /// <summary>
    /// Midpoints round away from zero, so 2.345 at scale 2 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Round(decimal value, int scale) =>
        Math.Round(value, scale, MidpointRounding.AwayFromZero);

    public static decimal LineTotal(decimal qty, decimal unitPrice) =>
        Round(qty * unitPrice, MoneyScale);

    /// <summary>
    /// The bound is inclusive: a difference of exactly 0.01 passes.
    /// </summary>
    public static bool WithinFiscalTolerance(decimal a, decimal b) =>
        Math.Abs(a - b) <= 0.01m;

    // §8.3 — soma exata dos rateios = total, distribuindo a sobra do resto de
    // `BigInteger` em ordem determinística.
    public static decimal[] Allocate(decimal total, IReadOnlyList<decimal> weights,
        int scale = MoneyScale)
    {
        if (weights.Count == 0) throw new ArgumentException("allocate exige ao menos um peso", nameof(weights));

        decimal factor = (decimal)BigInteger.Pow(10, scale);
        bool negative = total < 0;
        // The sign is removed here and put back on every share at the end.
        var magnitude = BigInteger.Abs(new BigInteger(Math.Truncate(Round(total, scale) * factor)));
        var w = weights.Select(x => new BigInteger(Math.Truncate(Round(x, scale) * factor))).ToArray();

        if (w.Any(x => x < 0)) throw new ArgumentException("peso negativo em allocate", nameof(weights));
        var totalWeight = w.Aggregate(BigInteger.Zero, (acc, x) => acc + x);
        if (totalWeight.IsZero) throw new ArgumentException("soma dos pesos e zero em allocate", nameof(weights));

        // Example: 10.00 over weights [1,1,1] gives 1000 units, shares of 333 each, remainder 100
        // each, and one unit left over.
        var shares = w.Select(x => magnitude * x / totalWeight).ToArray();
        var ordem = w.Select((x, i) => (i, rem: magnitude * x % totalWeight)).ToList();
        var sobra = magnitude - shares.Aggregate(BigInteger.Zero, (acc, x) => acc + x);

        // Ties in remainder go to the higher index first, so that leftover unit makes the result
        // [3.33, 3.33, 3.34].
        foreach (var (i, _) in ordem.OrderByDescending(r => r.rem).ThenByDescending(r => r.i))
        {
            if (sobra <= BigInteger.Zero) break;
            shares[i] += BigInteger.One;
            sobra -= BigInteger.One;
        }

        return shares.Select(s => (decimal)(negative ? -s : s) / factor).ToArray();
    }
}
