namespace PelraLia.Hub.Relogio;

/// <summary>
/// Como está o relógio do Hub em relação ao da nuvem.
/// </summary>
public enum SituacaoDoRelogio
{
    /// <summary>
    /// SemMedida differs from Certo because no comparison with the cloud has been made yet.
    /// </summary>
    SemMedida,
    Certo,
    Aviso,
    ForaDoLimite,
}
