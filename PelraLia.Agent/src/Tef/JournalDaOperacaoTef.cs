using System.IO;
using System.Security.Cryptography;
using PelraLia.Hub.Journal;

namespace PelraLia.Agent.Tef;

/// <summary>O journal do agente não está disponível: a chave sumiu ou não abre.</summary>
public sealed class JournalIndisponivel(string mensagem, Exception? causa = null) : Exception(mensagem, causa);

/// <summary><c>agente.chave</c>: a Proteção de Dados do Windows. Decifra em qualquer processo do
/// mesmo usuário do Windows.</summary>
public sealed class ChaveDoJournalPelaDpapi(IProtetorDeChave? protetor = null) : IChaveDoJournal
{
    public const string NomeDoArquivo = "agente.chave";

    /// <summary>
    /// The entropy string binds the protected blob to this purpose; changing it makes existing key
    /// files undecryptable.
    /// </summary>
    private readonly IProtetorDeChave _protetor =
        protetor ?? new ProtetorDpapi("PelraLia/agente.db/v1");

    /// <summary>
    /// Returns the 32-byte key as 64 uppercase hex characters. It creates a key only when neither
    /// the key file nor the journal exists.
    /// </summary>
    public string Obter(string pasta, bool journalExiste)
    {
        var caminho = Path.Combine(pasta, NomeDoArquivo);
        if (File.Exists(caminho))
        {
            // A chave vale por esta máquina e por este usuário do Windows: se a senha dele foi
            // redefinida por um administrador, a DPAPI não decifra mais e o journal inteiro fica
            // fora do ar. Não se cria outra chave por cima.
            try
            {
                var chave = _protetor.Desproteger(File.ReadAllBytes(caminho));
                // The plain key bytes are zeroed as soon as the hex string is built; the returned
                // string itself cannot be wiped.
                try { return Convert.ToHexString(chave); }
                finally { CryptographicOperations.ZeroMemory(chave); }
            }
            catch (CryptographicException falha)
            {
                throw new JournalIndisponivel(
                    "a chave do journal TEF não abre com este usuário do Windows (a senha dele foi redefinida por um administrador?)",
                    falha);
            }
        }

        if (journalExiste)
        {
            // O banco é de operação já gravada, o arquivo da chave sumiu fora das mãos do agente:
            // criar outra chave por cima se livraria da história para sempre.
            throw new JournalIndisponivel(
                "o journal TEF existe e a chave dele (" + NomeDoArquivo + ") sumiu: o Conector não cria outra por cima — chame o suporte");
        }

        // If the process dies before the move, only the ".novo" file is left and the key file is
        // still absent. A later call then creates a fresh key, since GravarNoDisco overwrites with
        // FileMode.Create.
        var chaveNova = RandomNumberGenerator.GetBytes(32);
        try
        {
            var novo = caminho + ".novo";
            GravarNoDisco(novo, _protetor.Proteger(chaveNova));
            // The move comes only after a durable write, so a crash never leaves a truncated file
            // under the key's name. File.Move throws if the key file appeared in the meantime.
            File.Move(novo, caminho);
            return Convert.ToHexString(chaveNova);
        }
        finally { CryptographicOperations.ZeroMemory(chaveNova); }
    }

    /// <summary>A escrita durável: direto no disco, sem ficar no cache.</summary>
    internal static void GravarNoDisco(string caminho, byte[] bytes)
    {
        // WriteThrough together with Flush(true) makes sure the bytes have reached the disk before
        // the rename publishes the file.
        using var arquivo = new FileStream(caminho, FileMode.Create, FileAccess.Write, FileShare.None,
            bufferSize: 4096, FileOptions.WriteThrough);
        arquivo.Write(bytes);
        arquivo.Flush(flushToDisk: true);
    }
}
