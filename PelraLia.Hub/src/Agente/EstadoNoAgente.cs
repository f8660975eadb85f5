namespace PelraLia.Hub.Agente;

/// <summary>
/// Onde uma operação de cartão está, do ponto de vista do agente.
/// </summary>
public enum EstadoNoAgente
{
    /// <summary>
    /// This mirrors EstadoDaTentativa except for Created, Refused and Abandoned, which exist only
    /// on the Hub side.
    /// </summary>
    Prepared,
    Started,
    AwaitingCustomer,
    AuthorizedPendingCommit,
    Confirming,
    Confirmed,
    Denied,
    Cancelled,
    FailedNoEffect,
    Reversed,
    Unknown,
}
