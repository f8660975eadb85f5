using System.Globalization;

namespace PelraLia.Hub.Comum;

/// <summary>
/// O instante como o journal e o protocolo o escrevem: sempre em UTC, com largura fixa.
/// </summary>
public static class Tempo
{
    /// <summary>
    /// Seven fractional digits and a trailing 'Z' at a fixed width, so comparing two stored texts
    /// (ack_em_utc &gt; $limite, min(criado_em_utc)) orders them as instants.
    /// </summary>
    public static string Utc(DateTimeOffset instante) =>
        instante.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// AssumeUniversal and AdjustToUniversal make the parsed value come back with offset zero.
    /// </summary>
    public static DateTimeOffset LerUtc(string texto) =>
        DateTimeOffset.Parse(texto, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
}
