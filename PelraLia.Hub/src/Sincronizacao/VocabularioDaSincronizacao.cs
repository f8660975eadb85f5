using System.Linq;

namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// A ponte entre os valores literais gravados na fila e o estado do comando no codigo.
/// </summary>
public static class VocabularioDaSincronizacao
{
    /// <summary>
    /// Throws if a state has no literal in the map.
    /// </summary>
    public static string Texto(this EstadoDoComando e) => Estados[e];

    /// <summary>
    /// Single throws when the stored text matches no state, so an unknown value in the queue fails
    /// loudly instead of being guessed.
    /// </summary>
    public static EstadoDoComando Estado(string texto)
        => Estados.Single(p => p.Value == texto).Key;

    private static readonly Dictionary<EstadoDoComando, string> Estados = new()
    {
        [EstadoDoComando.LocalPending] = "LOCAL_PENDING",
        [EstadoDoComando.Sending] = "SENDING",
        [EstadoDoComando.Acknowledged] = "ACKNOWLEDGED",
        [EstadoDoComando.Retrying] = "RETRYING",
        [EstadoDoComando.ConflictReview] = "CONFLICT_REVIEW",
        [EstadoDoComando.Dead] = "DEAD",
    };
}
