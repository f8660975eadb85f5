namespace PelraLia.Hub.Journal;

/// <summary>
/// Por que o journal do Hub não pôde ser aberto ou usado.
/// </summary>
public enum MotivoDoJournal
{
    /// <summary>
    /// ChaveAusente means there is no key file. ChaveIlegivel means IProtetorDeChave could not
    /// unprotect the stored key on this machine.
    /// </summary>
    SemCifra,

    /// <summary>A chave ainda não existe em disco.</summary>
    ChaveAusente,

    /// <summary>A chave existe mas não pôde ser desprotegida nesta máquina.</summary>
    ChaveIlegivel,

    Corrompido,

    EmUso,

    ForaDoDiscoLocal,

    VersaoMaisNova,

    ConfiguracaoRecusada,

    EspacoInsuficiente,

    BackupReprovado,
}
