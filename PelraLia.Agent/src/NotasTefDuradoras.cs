/*
 * Keeps an in-memory journal of device operations keyed by device operation id, so a repeated
 * request gets back the first entry instead of a new one. Each DeviceJournalEntry records the
 * state before the call, the state the device returned and when the hub acknowledged it.
 * IdempotentDeviceCall stores each entry with its payload hash and throws
 * DeviceIdempotencyConflictException when an id comes back with a different hash. PendingRecovery
 * then picks out the entries that still need follow-up.
 */
using System.Collections.Concurrent;
using PelraLia.Agent.Tef;
using PelraLia.Hub;

namespace PelraLia.Agent;

public sealed record DeviceJournalEntry
{
    public required string OperationId { get; init; }
    public required string DeviceOperationId { get; init; }
    public required string Device { get; init; }
    public required string Function { get; init; }
    public required DeviceOperationState StateBefore { get; init; }
    public DeviceOperationState? StateReturned { get; init; }
    public IReadOnlyDictionary<string, string> AllowedFields { get; init; } = new Dictionary<string, string>();
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? AckReceivedFromHubAt { get; init; }
    public string? PayloadHash { get; init; }
}

public sealed class IdempotentDeviceCall
{
    /// <summary>
    /// Entries are only ever added, never replaced or removed, so the first registration for an id
    /// is the one that stays.
    /// </summary>
    private readonly Dictionary<string, (string PayloadHash, DeviceJournalEntry Entry)> _registry = new();

    public DeviceJournalEntry Register(string deviceOperationId, string payloadHash, DeviceJournalEntry entry)
    {
        if (_registry.TryGetValue(deviceOperationId, out var existing))
        {
            // The comparison is ordinal, so hashes differing only in letter case, such as "AB12"
            // and "ab12", count as different payloads and throw.
            if (!string.Equals(existing.PayloadHash, payloadHash, StringComparison.Ordinal))
            {
                throw new DeviceIdempotencyConflictException(deviceOperationId, existing.PayloadHash, payloadHash);
            }

            // With the same id and the same hash, the stored entry is returned and the entry
            // passed in is dropped, even if its other fields differ.
            return existing.Entry;
        }

        _registry[deviceOperationId] = (payloadHash, entry);
        return entry;
    }

    public bool TryGet(string deviceOperationId, out DeviceJournalEntry? entry)
    {
        if (_registry.TryGetValue(deviceOperationId, out var tuple))
        {
            entry = tuple.Entry;
            return true;
        }

        entry = null;
        return false;
    }

    /// <summary>
    /// An entry qualifies only with no hub acknowledgement and a returned state of
    /// AuthorizedPendingCommit or Unknown, so an entry whose StateReturned is still null is left
    /// out.
    /// </summary>
    public IReadOnlyList<DeviceJournalEntry> PendingRecovery() =>
        _registry.Values
            .Select(v => v.Entry)
            .Where(e => e.AckReceivedFromHubAt is null &&
                        (e.StateReturned is DeviceOperationState.AuthorizedPendingCommit or DeviceOperationState.Unknown))
            .ToList();
}

public sealed class DeviceIdempotencyConflictException : Exception
{
    public DeviceIdempotencyConflictException(string deviceOperationId, string? storedPayloadHash, string? incomingPayloadHash)
        : base($"a ordem {deviceOperationId} já foi recebida com outro conteúdo")
    {
        DeviceOperationId = deviceOperationId;
        StoredPayloadHash = storedPayloadHash;
        IncomingPayloadHash = incomingPayloadHash;
    }

    public string DeviceOperationId { get; }
    public string? StoredPayloadHash { get; }
    public string? IncomingPayloadHash { get; }
}
