namespace PelraLia.Hub.ApiLocal;

/// <summary>
/// As causas adicionais que fecham uma venda por cartão TEF sem chegar ao emissor, além do estado do Hub.
/// </summary>
public enum MotivoDeTefIndisponivel
{
    /// <summary>
    /// The first three match the EstadoDoHubLocal values other than Pronto. The rest are the
    /// additional causes.
    /// </summary>
    NaoPareado,
    Revogado,
    Recuperando,
    DispositivoFora,
    RelogioFora,
    PendenciaSemDecisao,
    ProtocoloForaDaJanela,
    NuvemFora,
}
