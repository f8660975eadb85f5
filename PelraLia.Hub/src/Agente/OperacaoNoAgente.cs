using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Tef;

namespace PelraLia.Hub.Agente;

/// <summary>
/// Uma operação do dispositivo como o Agente a vê: as ids, o hash do payload, o estado
/// e o desfecho.
/// </summary>
public sealed record OperacaoNoAgente
{
    /// <summary>Vocabulário fixo do protocolo.</summary>
    private static readonly Dictionary<EstadoNoAgente, string> Estados = new()
    {
        [EstadoNoAgente.Prepared] = "PREPARED",
        [EstadoNoAgente.Started] = "STARTED",
        [EstadoNoAgente.AwaitingCustomer] = "AWAITING_CUSTOMER",
        [EstadoNoAgente.AuthorizedPendingCommit] = "AUTHORIZED_PENDING_COMMIT",
        [EstadoNoAgente.Confirming] = "CONFIRMING",
        [EstadoNoAgente.Confirmed] = "CONFIRMED",
        [EstadoNoAgente.Denied] = "DENIED",
        [EstadoNoAgente.Cancelled] = "CANCELLED",
        [EstadoNoAgente.FailedNoEffect] = "FAILED_NO_EFFECT",
        [EstadoNoAgente.Reversed] = "REVERSED",
        [EstadoNoAgente.Unknown] = "UNKNOWN",
    };

    /// <summary>O texto do estado como o protocolo o escreve.</summary>
    public static string Texto(EstadoNoAgente e) => Estados[e];

    /// <summary>
    /// O estado a partir do texto do protocolo. Se chegar um texto que
    /// este lado não conhece, o erro sai alto e cedo.
    /// </summary>
    public static EstadoNoAgente EstadoDe(string texto) =>
        Estados.Single(p => p.Value == texto).Key;

    /// <summary>Lê a operação como o Hub a devolve.</summary>
    public static OperacaoNoAgente DeJson(JsonObject o) => new()
    {
        OperationId = (string)o["operationId"]!,
        DeviceOperationId = (string)o["deviceOperationId"]!,
        PayloadHash = (string)o["payloadHash"]!,
        Estado = EstadoDe((string)o["state"]!),
        Transacao = o["transaction"] is JsonObject t ? RegistroTef.DeJson(t) : null,
        Falha = CodigoEMensagem.DeJson(o["failure"]),
        PreparadaEm = System.DateTimeOffset.Parse((string)o["preparedAt"]!,
            System.Globalization.CultureInfo.InvariantCulture),
        ConcluidaEm = (string?)o["finishedAt"] is { } f
            ? System.DateTimeOffset.Parse(f, System.Globalization.CultureInfo.InvariantCulture) : null,
        AckDoHubEm = (string?)o["hubAcknowledgedAt"] is { } a
            ? System.DateTimeOffset.Parse(a, System.Globalization.CultureInfo.InvariantCulture) : null,
    };

    /// <summary>
    /// The operation's id and the id of this device operation; DeJson requires both keys and reads
    /// them with a null-forgiving cast.
    /// </summary>
    public required string OperationId { get; init; }
    public required string DeviceOperationId { get; init; }

    /// <summary>
    /// Compared against the hash of the order body, so a different payload under the same ids can
    /// be told apart.
    /// </summary>
    public required string PayloadHash { get; init; }
    /// <summary>
    /// Written as protocol text through Texto; an unknown text on reading makes EstadoDe throw,
    /// because Single finds no match.
    /// </summary>
    public required EstadoNoAgente Estado { get; init; }

    /// <summary>O registro da transação, quando há.</summary>
    public RegistroTef? Transacao { get; init; }

    /// <summary>O código e a mensagem da falha, quando há.</summary>
    public CodigoEMensagem? Falha { get; init; }

    /// <summary>
    /// DeJson parses these timestamps with the invariant culture, and ParaJson writes them through
    /// Tempo.Utc, so the JSON never depends on the machine's locale.
    /// </summary>
    public required System.DateTimeOffset PreparadaEm { get; init; }
    /// <summary>
    /// Null while there is no end or no acknowledgement; the key is still written, with a null
    /// value.
    /// </summary>
    public System.DateTimeOffset? ConcluidaEm { get; init; }
    /// <summary>
    /// Set when the Hub acknowledges the outcome; a missing or null "hubAcknowledgedAt" reads back
    /// as null.
    /// </summary>
    public System.DateTimeOffset? AckDoHubEm { get; init; }

    /// <summary>Se a operação ainda está em curso: Prepared, Started ou AwaitingCustomer.</summary>
    public bool EmCurso => Estado is EstadoNoAgente.Prepared
        or EstadoNoAgente.Started or EstadoNoAgente.AwaitingCustomer;

    /// <summary>Serializa a operação.</summary>
    public JsonObject ParaJson() => new()
    {
        ["operationId"] = OperationId,
        ["deviceOperationId"] = DeviceOperationId,
        ["payloadHash"] = PayloadHash,
        ["state"] = Texto(Estado),
        ["transaction"] = Transacao?.ParaJson(),
        ["failure"] = Falha?.ParaJson(),
        ["preparedAt"] = Tempo.Utc(PreparadaEm),
        ["finishedAt"] = ConcluidaEm is { } f ? Tempo.Utc(f) : null,
        ["hubAcknowledgedAt"] = AckDoHubEm is { } a ? Tempo.Utc(a) : null,
    };
}
