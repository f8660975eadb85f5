namespace PelraLia.Agent.Tef;

/// <summary>A chave do journal do TEF guardado numa pasta.</summary>
public interface IChaveDoJournal
{
    /// <summary>
    /// journalExiste tells the implementation whether a journal is already in the folder.
    /// </summary>
    string Obter(string pasta, bool journalExiste);
}
