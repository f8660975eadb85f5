namespace PelraLia.Agent;

/// <summary>Estado de uma operação feita num dispositivo.</summary>
public enum DeviceOperationState
{
    /// <summary>
    /// The order in which the states are declared says nothing about the order in which they
    /// happen.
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
