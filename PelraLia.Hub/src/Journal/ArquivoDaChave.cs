using System.Security.Cryptography;

namespace PelraLia.Hub.Journal;

/// <summary>
/// O arquivo <c>hub.db.chave</c>: a chave do SQLCipher, protegida pelo
/// <see cref="IProtetorDeChave"/>. As mesmas regras do <c>agente.chave</c> do Conector.
/// </summary>
internal static class ArquivoDaChave
{
    /// <summary>
    /// Returns the 32 plain key bytes; the caller zeroes them. A key is created only when neither
    /// the key file nor the journal exists.
    /// </summary>
    public static byte[] ObterOuCriar(string caminho, bool journalJaExistia, IProtetorDeChave protetor)
    {
        if (File.Exists(caminho))
        {
            // Uma chave que não desprotege nesta máquina não é trocada por outra: o journal ficaria
            // ilegível para sempre.
            try
            {
                return protetor.Desproteger(File.ReadAllBytes(caminho));
            }
            catch (CryptographicException ex)
            {
                throw new JournalIndisponivel(MotivoDoJournal.ChaveIlegivel,
                    "a chave do journal do hub nao abre neste computador (a senha do usuario foi redefinida?)", ex);
            }
        }

        // O banco tem historia gravada e a chave sumiu: criar outra por cima se livraria dela.
        if (journalJaExistia)
            throw new JournalIndisponivel(MotivoDoJournal.ChaveAusente,
                $"o journal do hub existe e a chave dele ({Path.GetFileName(caminho)}) sumiu: o hub nao cria outra por cima — chame o suporte");

        var chave = RandomNumberGenerator.GetBytes(32);
        try
        {
            // A write-through copy is moved into place, so a crash never leaves a truncated file
            // under the key's name. File.Move throws if the key file appeared in the meantime.
            var novo = caminho + ".novo";
            using (var arquivo = new FileStream(novo, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                arquivo.Write(protetor.Proteger(chave));
                arquivo.Flush(flushToDisk: true);
            }
            File.Move(novo, caminho);
            return chave;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(chave);
            throw;
        }
    }

    /// <summary>
    /// SQLCipher's raw-key form, x'&lt;64 hex&gt;': the 32 random bytes are the key itself, so no
    /// passphrase derivation runs on each open and on each backup check.
    /// </summary>
    public static string ComoSenhaDoSqlCipher(byte[] chave) => "x'" + Convert.ToHexString(chave) + "'";
}
