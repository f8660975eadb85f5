namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// Como acabou o envio do início de uma operação à nuvem.
/// </summary>
public enum TipoDeDesfechoDoIniciar
{
    Aceito,
    Recusado,
    /// <summary>
    /// Unlike Recusado, the cloud never answered, so the start's fate is not known.
    /// </summary>
    SemResposta,
}
