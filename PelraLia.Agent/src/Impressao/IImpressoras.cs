namespace PelraLia.Agent.Impressao;

/// <summary>Estado da impressora local.</summary>
public enum EstadoDaImpressora
{
    Pronta,
    Ocupada,
    SemPapel,
    Offline,
    Erro,
    Pausada,
    Desconhecido,
}

/// <summary>As impressoras que o Windows conhece e a fila de cada uma.</summary>
public interface IImpressoras
{
    IReadOnlyList<ImpressoraLocal> Listar();

    ImpressoraLocal? Encontrar(string nome);

    /// <summary>
    /// Returns an int whose meaning this interface does not define.
    /// </summary>
    Task<int> EnviarAsync(string impressora, string nomeDoDocumento, byte[] pdf, CancellationToken cancelamento);

    Task<EtiquetaEnviada> EnviarEtiquetaAsync(string impressora, string nomeDoDocumento, byte[] pdf, int copias, CancellationToken cancelamento);

    /// <summary>
    /// Sends the data exactly as given, with no PDF step.
    /// </summary>
    Task EnviarBrutoAsync(string impressora, string nomeDoDocumento, byte[] dados, CancellationToken cancelamento);

    /// <summary>
    /// Looks up the job by document name, so that name has to match the one used when it was sent.
    /// </summary>
    LeituraDaFila LerTrabalho(string impressora, string nomeDoDocumento);

    /// <summary>
    /// Also finds the job by document name.
    /// </summary>
    bool CancelarTrabalho(string impressora, string nomeDoDocumento);
}

/// <summary>Situação de um documento na fila do Windows, depois de o mandar.</summary>
public enum SituacaoNaFila
{
    /// Ainda não acusou nada: espera e olha de novo.
    NaFila,
    /// A impressora acusou um problema, como falta de papel.
    ComProblema,
    /// Saiu para a impressora.
    Impresso,
    /// Foi apagado da fila sem sair impresso.
    Apagado,
    /// Não está mais na fila e não se sabe se saiu impresso.
    ForaDaFila,
}
