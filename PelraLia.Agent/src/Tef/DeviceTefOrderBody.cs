/*
 * Immutable TEF order payload; Amount is a string and Installments may be null.
 */
namespace PelraLia.Agent.Tef;

public sealed record DeviceTefOrderBody(
    string Function,
    string Provider,
    string Amount,
    string Form,
    int? Installments,
    string Financing,
    DeviceTefOriginal Original);

/// <summary>
/// Carries the same Nsu and ProviderLocalDateTime fields as TefTransactionRecord.
/// </summary>
public sealed record DeviceTefOriginal(string Nsu, string ProviderLocalDateTime);
