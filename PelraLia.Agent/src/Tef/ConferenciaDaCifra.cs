using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Pareamento;

namespace PelraLia.Agent.Tef;

/// <summary>
/// Conferência do instalador: o artefato publicado precisa saber cifrar. Confere o
/// SQLCipher, a DPAPI, o jornal de negócio do Hub, o jornal do TEF e a chave do Hub, e
/// devolve um dos códigos de <see cref="Resultado"/>.
/// </summary>
public static class ConferenciaDaCifra
{
    public const string Opcao = "--conferir-cifra";

    /// <summary>As finalidades que a DPAPI precisa proteger e devolver.</summary>
    private static readonly string[] Finalidades =
    [
        "PelraLia.Hub/journal-de-negocio/v1",
        "PelraLia/agente.db/v1",
        "PelraLia.Hub/chave-do-hub/v1",
    ];

    public static int Executar() => Executar(finalidade => new ProtetorDpapi(finalidade));

    internal static int Executar(Func<string, IProtetorDeChave> dpapi)
    {
        string? pasta = null;
        try
        {
            pasta = Directory.CreateTempSubdirectory("zaldania-cifra-").FullName;

            var sqlCipher = ConferirOSqlCipher(Path.Combine(pasta, "conferencia.db"));
            if (sqlCipher != Resultado.Ok)
                return sqlCipher;

            if (!ConferirADpapi(dpapi))
                return Resultado.SemDpapi;

            var journalDoHub = ConferirOJournalDoHub(Path.Combine(pasta, "hub"), dpapi("PelraLia.Hub/journal-de-negocio/v1"));
            if (journalDoHub != Resultado.Ok)
                return journalDoHub;

            var journalDoTef = ConferirOJournalDoTef(Path.Combine(pasta, "agente"), dpapi("PelraLia/agente.db/v1"));
            if (journalDoTef != Resultado.Ok)
                return journalDoTef;

            var chave = ConferirAChaveDoHub(Path.Combine(pasta, "chave"), dpapi("PelraLia.Hub/chave-do-hub/v1"));
            if (chave != Resultado.Ok)
                return chave;

            return Resultado.Ok;
        }
        catch (Exception)
        {
            return Resultado.SemDpapi;
        }
        finally
        {
            // Sem isto o pool de conexões segura os arquivos abertos e a pasta não sai.
            SqliteConnection.ClearAllPools();
            if (pasta is not null)
            {
                try
                {
                    Directory.Delete(pasta, recursive: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Uma pasta que não saiu é lixo do %TEMP%, não falha da conferência.
                }
            }
        }
    }

    /// <summary>
    /// Creates a keyed file, reads cipher_version and writes a table so the file has a schema;
    /// then, after the connection is closed, it must fail to open without a password. Any exception
    /// here means SQLCipher is absent (code 1).
    /// </summary>
    private static int ConferirOSqlCipher(string arquivo)
    {
        try
        {
            using (var conexao = Abrir(arquivo, senha: "conferencia-da-cifra"))
            {
                var cifra = Escalar(conexao, "PRAGMA cipher_version");
                if (string.IsNullOrWhiteSpace(cifra))
                    return Resultado.SemCipherVersion;

                Escalar(conexao, "create table conferencia (x integer)");
            }
            // Runs only after the using block has closed the keyed connection; pooling is off in
            // Abrir, so the file is not held open.
            return AbreSemSenha(arquivo) ? Resultado.AbreSemSenha : Resultado.Ok;
        }
        catch (Exception)
        {
            return Resultado.SemSqlCipher;
        }
    }

    private static bool ConferirADpapi(Func<string, IProtetorDeChave> dpapi)
    {
        try
        {
            // Every purpose is checked separately; a single failing purpose makes the whole DPAPI
            // check fail (code 4).
            foreach (var finalidade in Finalidades)
            {
                var protetor = dpapi(finalidade);
                var segredo = RandomNumberGenerator.GetBytes(32);
                var guardado = protetor.Proteger(segredo);
                // Rejects a protector that leaves the 32 random bytes readable inside its output,
                // as well as one that cannot return them unchanged.
                if (guardado.AsSpan().IndexOf(segredo) >= 0)
                    return false;
                if (!protetor.Desproteger(guardado).AsSpan().SequenceEqual(segredo))
                    return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// O jornal de negócio do Hub tem que reabrir com a mesma versão do schema e não pode
    /// abrir sem senha.
    /// </summary>
    private static int ConferirOJournalDoHub(string pasta, IProtetorDeChave protetor)
    {
        try
        {
            var opcoes = new OpcoesDoJournal { Pasta = pasta, Protetor = protetor };

            int versao;
            using (var journal = JournalDeNegocio.Abrir(opcoes))
                versao = journal.VersaoDoSchema().GetAwaiter().GetResult();

            // Clears the pool between the two opens so the second open really reopens the file
            // with the key instead of reusing a cached connection.
            SqliteConnection.ClearAllPools();

            using (var journal = JournalDeNegocio.Abrir(opcoes))
            {
                // A version below 1 means the first open did not create the schema; a different
                // version on reopen also fails.
                if (versao < 1 || journal.VersaoDoSchema().GetAwaiter().GetResult() != versao)
                    return Resultado.JournalDoHub;
            }

            SqliteConnection.ClearAllPools();

            // Must run after the pools are cleared, or the unkeyed open may race the journal's own
            // connections.
            return AbreSemSenha(Path.Combine(pasta, opcoes.NomeDoArquivo))
                ? Resultado.JournalDoHub
                : Resultado.Ok;
        }
        catch (Exception)
        {
            return Resultado.JournalDoHub;
        }
    }

    /// <summary>
    /// O jornal técnico do TEF tem que abrir duas vezes com a chave protegida pela DPAPI e
    /// não pode abrir sem senha.
    /// </summary>
    private static int ConferirOJournalDoTef(string pasta, IProtetorDeChave protetor)
    {
        try
        {
            var chave = new ChaveDoJournalPelaDpapi(protetor);
            // Opening twice with the same key checks that the protected key can be recovered, not
            // only created.
            JournalTecnico.Abrir(pasta, chave).Dispose();
            SqliteConnection.ClearAllPools();

            JournalTecnico.Abrir(pasta, chave).Dispose();
            SqliteConnection.ClearAllPools();

            return AbreSemSenha(Path.Combine(pasta, JournalTecnico.NomeDoArquivo))
                ? Resultado.JournalDoTef
                : Resultado.Ok;
        }
        catch (Exception)
        {
            return Resultado.JournalDoTef;
        }
    }

    /// <summary>
    /// A chave do Hub gravada com o protetor tem que ser carregada de volta com a mesma
    /// chave pública.
    /// </summary>
    private static int ConferirAChaveDoHub(string pasta, IProtetorDeChave protetor)
    {
        try
        {
            using (var chave = ChaveDoHub.Gerar())
            {
                chave.Gravar(pasta, protetor);

                using (var aberta = ChaveDoHub.Carregar(pasta, protetor))
                    return aberta is not null && aberta.ChavePublica == chave.ChavePublica
                        ? Resultado.Ok
                        : Resultado.ChaveDoHub;
            }
        }
        catch (Exception)
        {
            return Resultado.ChaveDoHub;
        }
    }

    /// <summary>
    /// True means the file was readable without a key, which is the failure case. Reading
    /// sqlite_master forces a real page read; opening alone does not prove the file is readable.
    /// </summary>
    private static bool AbreSemSenha(string arquivo)
    {
        using var conexao = Abrir(arquivo, senha: null);
        try
        {
            Escalar(conexao, "select count(*) from sqlite_master");
            return true;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    private static SqliteConnection Abrir(string arquivo, string? senha)
    {
        SqlCipher.Carregar();
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = arquivo,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            Password = senha,
        };
        var conexao = new SqliteConnection(builder.ToString());
        conexao.Open();
        return conexao;
    }

    private static string? Escalar(SqliteConnection conexao, string sql)
    {
        using var comando = conexao.CreateCommand();
        comando.CommandText = sql;
        return comando.ExecuteScalar()?.ToString();
    }

    /// <summary>
    /// Os códigos de saída da conferência.
    /// </summary>
    public static class Resultado
    {
        public const int Ok = 0;
        public const int SemSqlCipher = 1;
        public const int SemCipherVersion = 2;
        public const int AbreSemSenha = 3;
        public const int SemDpapi = 4;
        public const int JournalDoHub = 5;
        public const int JournalDoTef = 6;
        public const int ChaveDoHub = 7;
    }
}
