using System.Threading;
using System.Threading.Tasks;

namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// O token com que o Hub fala com a nuvem.
/// </summary>
public interface ITokenDoHub
{
    Task<string> Obter(CancellationToken ct);

    /// <summary>
    /// This takes no argument, so it discards whichever token is current.
    /// </summary>
    void Invalidar();
}
