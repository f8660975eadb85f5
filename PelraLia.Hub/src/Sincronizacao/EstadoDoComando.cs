namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// Onde um comando está no caminho do Hub para a nuvem.
/// </summary>
public enum EstadoDoComando
{
    LocalPending,
    Sending,
    Acknowledged,
    Retrying,
    /// <summary>
    /// This is distinct from Retrying: the command stops for review instead of being resent.
    /// </summary>
    ConflictReview,
    Dead,
}
