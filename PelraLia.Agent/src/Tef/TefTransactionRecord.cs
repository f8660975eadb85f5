/*
 * Immutable records: TefTransactionRecord holds provider identifiers, the amount and both receipt
 * texts as strings, while TefFailure pairs a code with its message.
 */
namespace PelraLia.Agent.Tef;

public sealed record TefTransactionRecord(
    string Kind,
    string Provider,
    string Nsu,
    string ControlCode,
    string AuthorizationCode,
    string BrandName,
    string AcquirerCnpj,
    string Form,
    int? Installments,
    string Financing,
    string Amount,
    string ProviderLocalDateTime,
    string CardLast4,
    string ProviderMessage,
    string CustomerReceipt,
    string MerchantReceipt);

public sealed record TefFailure(string Code, string Message);
