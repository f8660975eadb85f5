using System.Threading;
using System.Threading.Tasks;

namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// A fila de saída do Hub para a nuvem.
/// </summary>
public interface ISaidaParaANuvem
{
    /// <summary>
    /// The start is keyed by localSequence, the Hub's own ordering number.
    /// </summary>
    Task<DesfechoDoIniciar> EnviarIniciar(long localSequence, CancellationToken ct);

    void Despertar();

    string Parada { get; }
}
