namespace PelraLia.Hub.ApiLocal;

/// <summary>
/// A situação do Hub, vista de fora, para todo o online local.
/// </summary>
public enum EstadoDoHubLocal
{
    /// <summary>Sem hub_device_id gravado: o pareamento ainda não aconteceu neste Hub.</summary>
    NaoPareado,

    /// <summary>O journal falhou na abertura; comandos e abertura de caixa ficam recusados.</summary>
    Recuperando,

    /// <summary>Pareado e saudável.</summary>
    Pronto,

    /// <summary>A nuvem recusou o token do Hub; o pareamento precisa ser refeito por completo.</summary>
    Revogado,
}
