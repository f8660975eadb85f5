using System.Threading;
using System.Threading.Tasks;

namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// O envio de um envelope de comando à nuvem.
/// </summary>
public interface INuvemDoHub
{
    /// <summary>
    /// The envelope arrives already serialized as a string, and the token travels separately.
    /// </summary>
    Task<RespostaDaNuvem> EnviarComando(string envelope, string token, CancellationToken ct);
}
