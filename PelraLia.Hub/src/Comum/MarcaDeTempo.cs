using System.Globalization;

namespace PelraLia.Hub.Comum;

/// <summary>
/// O instante de um evento como o journal o guarda (ADR-005 §4.11): o UTC, o horário local da
/// loja, o fuso IANA e a origem do relógio, com o desvio medido contra a nuvem quando há.
/// </summary>
public sealed record MarcaDeTempo(string Utc, string Local, string Fuso, string Origem, long? DesvioMs)
{
    /// <summary>
    /// The instant is the hub's own clock, never corrected by the skew; the skew is only recorded
    /// beside it, and Origem says whether the clock was ever measured against the cloud. Local
    /// carries the store's offset (e.g. "2026-03-01T10:00:00.000-03:00"), so it also serves as
    /// the envelope's occurredAt.
    /// </summary>
    public static MarcaDeTempo Agora(TimeProvider relogio, string fusoIana, TimeSpan? desvio)
    {
        var agora = relogio.GetUtcNow();
        var local = TimeZoneInfo.ConvertTime(agora, TimeZoneInfo.FindSystemTimeZoneById(fusoIana));
        return new(Tempo.Utc(agora),
            local.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture),
            fusoIana,
            desvio is null ? "SYSTEM" : "SYSTEM_CLOUD_CHECKED",
            desvio is { } d ? (long)Math.Round(d.TotalMilliseconds) : null);
    }
}
