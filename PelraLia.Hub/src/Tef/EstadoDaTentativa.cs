namespace PelraLia.Hub.Tef;

/// <summary>
/// Onde uma venda por cartão TEF está na máquina de estados do Hub.
/// </summary>
public enum EstadoDaTentativa
{
    /// <summary>
    /// Created, Refused and Abandoned have no counterpart in EstadoNoAgente. Unknown and Reversed
    /// appear there in swapped order.
    /// </summary>
    Created,
    Refused,
    Started,
    AwaitingCustomer,
    AuthorizedPendingCommit,
    Confirming,
    Confirmed,
    Denied,
    Cancelled,
    FailedNoEffect,
    Unknown,
    Reversed,
    Abandoned,
}
