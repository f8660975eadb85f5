namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// O que uma resposta da nuvem faz com o comando enviado.
/// </summary>
public enum EfeitoDaResposta
{
    Ack,
    Repetir,
    /// <summary>
    /// The response asks for a new token, not just another attempt like Repetir.
    /// </summary>
    RenovarToken,
    Parar,
    Morto,
}
