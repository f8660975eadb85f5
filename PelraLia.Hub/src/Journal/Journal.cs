using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using PelraLia.Hub.Comum;

namespace PelraLia.Hub.Journal;

public sealed record OpcoesDoJournal {
    public required string Pasta { get; init; }

    public string NomeDoArquivo { get; init; } = "hub.db";

    public required IProtetorDeChave Protetor { get; init; }

    public TimeProvider Relogio { get; init; } = TimeProvider.System;

    public int BusyTimeoutMs { get; init; } = 5_000;

    // Ciclo diario, 7 backups retidos.
    public int BackupsRetidos { get; init; } = 7;

    // Injetavel para o teste de falta de espaco nao depender de encher o disco de verdade.
    public Func<string, long>? EspacoLivreEmBytes { get; init; }
}

public sealed record ResultadoDoBackup(string Caminho, long Bytes, string Sha256, long UltimaLocalSequence);

// O journal do negocio. O arquivo e a fonte de verdade de tudo que o hub ve; cada dominio
// escreve na sua irma do journal, dentro da mesma transacao que carimba o evento.
//
// Esta classe e o mecanismo: abrir com chave, configurar, migrar, backup, retencao. A interface
// e outro modulo, que so abre pela API publica.
public sealed class JournalDeNegocio : IDisposable {
    private readonly OpcoesDoJournal _opcoes;
    private readonly SqliteConnection _conexao;
    private readonly FileStream _trava;
    private readonly FilaDeEscrita _fila;
    private readonly string _senha;

    private JournalDeNegocio(
        OpcoesDoJournal opcoes, string caminho, SqliteConnection conexao,
        FileStream trava, string senha, string versaoDaCifra) {
        _opcoes = opcoes;
        Caminho = caminho;
        _conexao = conexao;
        _trava = trava;
        _senha = senha;
        VersaoDaCifra = versaoDaCifra;
        _fila = new("journal-de-negocio");
    }

    public string Caminho { get; }

    public string PastaDeBackups => Path.Combine(Path.GetDirectoryName(Caminho)!, "backups");

    // A cifra com que o SQLite abriu (ex.: "4.6.1 community"). Em diagnostico, nunca a senha.
    public string VersaoDaCifra { get; }

    public TimeProvider Relogio => _opcoes.Relogio;

    public static JournalDeNegocio Abrir(OpcoesDoJournal opcoes) => Abrir(opcoes, MigracoesDoJournal.Todas);

    // A lista vem de fora da classe para o teste de startup provar que um journal velho sobe numa migracao.
    internal static JournalDeNegocio Abrir(OpcoesDoJournal opcoes, IReadOnlyList<Migracao> migracoes) {
        var pasta = Path.GetFullPath(opcoes.Pasta);
        ConferirDiscoLocal(pasta);
        Directory.CreateDirectory(pasta);

        var caminho = Path.Combine(pasta, opcoes.NomeDoArquivo);
        var trava = Travar(caminho + ".trava");
        SqliteConnection? conexao = null;

        try {
            var arquivoJaExistia = File.Exists(caminho);
            var chave = ArquivoDaChave.ObterOuCriar(caminho + ".chave", arquivoJaExistia, opcoes.Protetor);
            var senha = ArquivoDaChave.ComoSenhaDoSqlCipher(chave);
            // Only the raw key bytes are wiped. The derived password string stays in _senha
            // because each backup is reopened with it to be checked.
            CryptographicOperations.ZeroMemory(chave);

            conexao = AbrirConexao(caminho, senha);
            var versaoDaCifra = Configurar(conexao, opcoes.BusyTimeoutMs);

            var journal = new JournalDeNegocio(opcoes, caminho, conexao, trava, senha, versaoDaCifra);
            // Once the journal is built it owns the connection and the lock, so a failed migration
            // disposes it here. The outer catch then disposes them again, which is harmless.
            try { journal.Migrar(migracoes); } catch { journal.Dispose(); throw; }
            return journal;
        } catch {
            conexao?.Dispose();
            trava.Dispose();
            throw;
        }
    }

    // O unico caminho de escrita do journal: um escritor por vez, e o commit so sai se nada
    // der errado. O arquivo guarda venda em tres tabelas de dominio dentro de uma so
    // transacao, e a que escrevesse primeiro seguraria o lock e empurraria a outra para o
    // busy_timeout — a conexao, que nao e segura a thread, nunca passa por aqui sem fila.
    internal Task<T> Escrever<T>(Func<SqliteConnection, SqliteTransaction, T> trabalho)
        => _fila.Enfileirar(() => {
            // If trabalho throws, Commit is never reached and disposing tx rolls back every table
            // the work touched.
            using var tx = _conexao.BeginTransaction();
            var resultado = trabalho(_conexao, tx);
            tx.Commit();
            return resultado;
        });

    // A leitura tambem passa pela fila: o evento e o lastrecebido moram na mesma conexao.
    internal Task<T> Ler<T>(Func<SqliteConnection, T> leitura)
        => _fila.Enfileirar(() => leitura(_conexao));

    /// <summary>
    /// Reads go through the queue because the single connection is shared by all callers.
    /// </summary>
    public Task<int> VersaoDoSchema() => Ler(c => LerVersao(c, tx: null));

    // Conferencia leve, para a opcao "conferir agora". O integrity_check completo e o do backup.
    public Task ConferirIntegridade() => Ler(c => {
        ExigirOk(c, "PRAGMA quick_check");
        return true;
    });

    public Task<ResultadoDoBackup> FazerBackup(string motivo = "diario")
        => _fila.Enfileirar(() => Backup(motivo));

    // O ciclo diario. Vencido o dia, tira o backup e poda; em dia, nao faz nada.
    public Task<ResultadoDoBackup?> FazerBackupDiarioSeVencido()
        => _fila.Enfileirar(() => {
            var agora = _opcoes.Relogio.GetUtcNow();
            var ultimo = Directory.Exists(PastaDeBackups)
                ? Directory.GetFiles(PastaDeBackups, "hub-*.db").Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max()
                : default;

            // A missing backup folder or one with no hub-*.db files leaves ultimo at default, so
            // the first call always backs up. The age comes from file write times, which are
            // compared against the injected clock.
            if (ultimo != default && agora.UtcDateTime - ultimo < TimeSpan.FromHours(24)) return null;
            return Backup("diario");
        });

    public Task<int> AplicarRetencao()
        => Escrever((c, tx) => Retencao.Aplicar(c, tx, _opcoes.Relogio.GetUtcNow()));

    public void Dispose() {
        // The queue is disposed first, so no queued work runs against a closed connection. The
        // lock is released last.
        _fila.Dispose();
        _conexao.Dispose();
        _trava.Dispose();
    }

    // --- abertura, configuracao e migracao ---

    // O hub recusa o journal em unidade de rede. O SQLite com WAL sobre SMB/NFS nao e
    // confiavel, e o hub leva o journal no disco dele, fisico ou virtual.
    private static void ConferirDiscoLocal(string pasta) {
        // UNC paths such as \\server\share or //server/share have no drive letter for DriveInfo to
        // inspect, so they are rejected by prefix first.
        if (pasta.StartsWith(@"\\", StringComparison.Ordinal) || pasta.StartsWith("//", StringComparison.Ordinal))
            throw new JournalIndisponivel(MotivoDoJournal.ForaDoDiscoLocal,
                $"o journal precisa de disco local, e {pasta} e da rede", null);

        var raiz = Path.GetPathRoot(pasta);
        // An empty root means a relative path that GetFullPath did not resolve to a drive; the
        // drive check is skipped in that case.
        if (!string.IsNullOrEmpty(raiz) && new DriveInfo(raiz).DriveType == DriveType.Network)
            throw new JournalIndisponivel(MotivoDoJournal.ForaDoDiscoLocal,
                $"o journal precisa de disco local, e {raiz} e uma unidade de rede", null);
    }

    // FileShare.None: um segundo hub que tente abrir o mesmo arquivo falha aqui (state-machines.md
    // 14.2). Sobrevive a toda morte de processo, sem arquivo de trava velho para limpar.
    private static FileStream Travar(string caminhoDaTrava) {
        try {
            // The lock file is opened, never deleted. An exclusive handle is released by the OS
            // when the process dies.
            return new FileStream(caminhoDaTrava, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        } catch (IOException ex) {
            throw new JournalIndisponivel(MotivoDoJournal.EmUso,
                "outro processo esta com o journal do hub aberto", ex);
        }
    }

    // A senha vai como PARAMETRO do PRAGMA key, nunca concatenada no SQL.
    internal static SqliteConnection AbrirConexao(string caminho, string senha) {
        SqlCipher.Carregar();
        var builder = new SqliteConnectionStringBuilder {
            DataSource = caminho,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            Password = senha
        };

        var conexao = new SqliteConnection(builder.ToString());
        try { conexao.Open(); }
        catch (SqliteException ex) { conexao.Dispose(); throw Ilegivel(ex); }
        return conexao;
    }

    private static string Configurar(SqliteConnection c, int busyTimeoutMs) {
        var cifra = Sql.Escalar(c, null, "PRAGMA cipher_version")?.ToString();
        if (string.IsNullOrWhiteSpace(cifra))
            throw new JournalIndisponivel(MotivoDoJournal.SemCifra,
                "o SQLite carregado nao e o SQLCipher: sem cifra, o journal do hub nao abre (H17)");

        // A chave e validada aqui. Se nao bate, o SQLite so reclama no primeiro acesso a pagina.
        try { Sql.Escalar(c, null, "select count(*) from sqlite_master"); }
        catch (SqliteException ex) { throw Ilegivel(ex); }

        var modo = Sql.Escalar(c, null, "PRAGMA journal_mode=WAL")?.ToString();
        Sql.Executar(c, null, "PRAGMA synchronous=FULL");
        Sql.Executar(c, null, "PRAGMA foreign_keys=ON");
        Sql.Executar(c, null, "PRAGMA busy_timeout=" + busyTimeoutMs.ToString(CultureInfo.InvariantCulture));
        Sql.Executar(c, null, "PRAGMA temp_store=MEMORY");

        // Filesystem ou VM que recuse o WAL, o synchronous=FULL ou o foreign_keys=ON: falha aqui, nunca um
        // journal semi-seguro para o hub continuar operando.
        var walAtivo = string.Equals(modo, "wal", StringComparison.OrdinalIgnoreCase);
        var sincrono = Convert.ToInt64(Sql.Escalar(c, null, "PRAGMA synchronous"), CultureInfo.InvariantCulture);
        var chavesEstrangeiras = Convert.ToInt64(Sql.Escalar(c, null, "PRAGMA foreign_keys"), CultureInfo.InvariantCulture);
        // A value of 2 means FULL for synchronous, and 1 means ON for foreign_keys.
        if (!walAtivo || sincrono != 2 || chavesEstrangeiras != 1)
            throw new JournalIndisponivel(MotivoDoJournal.ConfiguracaoRecusada,
                "o journal nao aceitou WAL, synchronous=FULL e foreign_keys=ON (D72)");

        // A quick_check on every open means a damaged file fails at startup, before any migration
        // writes to it.
        ExigirOk(c, "PRAGMA quick_check");
        return cifra!;
    }

    private static void ExigirOk(SqliteConnection c, string pragma) {
        var resultado = Sql.Escalar(c, null, pragma)?.ToString();
        if (!string.Equals(resultado, "ok", StringComparison.Ordinal))
            throw new JournalIndisponivel(MotivoDoJournal.Corrompido, $"{pragma} reprovou o journal: {resultado}");
    }

    private static JournalIndisponivel Ilegivel(SqliteException ex) {
        // O SQLITE_NOTADB e o que o SQLCipher devolve a uma senha que nao abre a pagina 1.
        if (ex.SqliteErrorCode != SQLitePCL.raw.SQLITE_NOTADB)
            return new JournalIndisponivel(MotivoDoJournal.Corrompido,
                $"o SQLite recusou o journal (codigo {ex.SqliteErrorCode})", ex);

        return new JournalIndisponivel(MotivoDoJournal.ChaveIlegivel,
            "a chave nao abre o journal, ou o arquivo nao e um journal do hub", ex);
    }

    private static int LerVersao(SqliteConnection c, SqliteTransaction? tx)
        => Convert.ToInt32(Sql.Escalar(c, tx, "select coalesce(max(versao), 0) from migracao_do_journal") ?? 0,
            CultureInfo.InvariantCulture);

    // O startup aplica as migracoes pendentes antes de o hub operar. Cada uma commita junto
    // com o proprio numero gravado: uma migracao interrompida some por inteiro.
    private void Migrar(IReadOnlyList<Migracao> migracoes) {
        Sql.Executar(_conexao, null, MigracoesDoJournal.TabelaDeControle);

        var atual = LerVersao(_conexao, null);
        // This assumes migracoes is non-empty and sorted by Versao ascending. An empty list throws
        // here, and the pending list keeps the same order.
        var versaoMaxima = migracoes[^1].Versao;
        if (atual > versaoMaxima)
            throw new JournalIndisponivel(MotivoDoJournal.VersaoMaisNova,
                $"o journal esta na versao {atual}, e este hub so conhece ate a {versaoMaxima}: " +
                "um hub mais novo ja abriu este arquivo");

        var pendentes = migracoes.Where(m => m.Versao > atual).ToList();
        if (pendentes.Count == 0) return;

        // O rollback por migracao so vale para o que fica dentro do SQLite; um .NET que marca estado
        // antes de um commit falho precisa de backup. Antes da primeira, se o arquivo ja existia.
        if (atual > 0) Backup($"antes-da-v{pendentes[0].Versao}");

        var relogio = _opcoes.Relogio;
        foreach (var m in pendentes) {
            // Each migration and its version row commit together. A crash between migrations
            // leaves the earlier ones recorded, and the next startup resumes from there.
            using var tx = _conexao.BeginTransaction();
            Sql.Executar(_conexao, tx, m.Sql);
            Sql.Executar(_conexao, tx,
                "insert into migracao_do_journal (versao, nome, aplicada_em_utc) values ($v, $n, $em)",
                ("$v", m.Versao), ("$n", m.Nome), ("$em", Tempo.Utc(relogio.GetUtcNow())));
            tx.Commit();
        }
    }

    // --- backup ---

    // O integrity_check e a prova de leitura (vale tambem para o
    // backup: um backup que abre mas nao le e pior que nenhum, porque da falsa seguranca).
    // Backup primeiro, espaco depois. A ordem importa: apagar antes arrisca nao ter dado e o
    // backup juntos. E o motivo mora no nome, para restore e auditoria saberem de onde veio.
    private ResultadoDoBackup Backup(string motivo) {
        Directory.CreateDirectory(PastaDeBackups);

        var agora = _opcoes.Relogio.GetUtcNow();
        var destino = Path.Combine(PastaDeBackups, $"hub-{agora.UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture)}-{motivo}.db");
        // The first name carries no suffix; each clash tries the next number from 2 up. Two
        // backups in the same millisecond with the same motivo give "...-diario.db", then
        // "...-diario-2.db".
        for (var colisao = 2; File.Exists(destino); colisao++)
            destino = Path.Combine(PastaDeBackups, $"hub-{agora.UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture)}-{motivo}-{colisao}.db");

        // Um hub de PDV tem MBs, nao GBs: o principio e "temos pelo menos o que precisa para fazer
        // o backup", sem uma margem que nao se encontra num arquivo de configuracao.
        var necessario = Tamanho(Caminho) + Tamanho(Caminho + "-wal") + 16L * 1024 * 1024;
        var livre = (_opcoes.EspacoLivreEmBytes ?? EspacoLivre)(PastaDeBackups);
        if (livre < necessario)
            throw new JournalIndisponivel(MotivoDoJournal.EspacoInsuficiente,
                $"sem espaco para o backup do journal: {livre} bytes livres, {necessario} necessarios");

        // O baseline do "nada estava pendente" e da prova de paridade: a mesma local_sequence
        // no journal e no backup.
        var ultimaLocalSequence = UltimaLocalSequence(_conexao);

        // VACUUM INTO carrega os valores (filename e aceito como texto OU query parameter, pela
        // doc de docs/sqlite.org/lang_vacuum.html) e herda a cifra do schema de origem (doc de
        // docs/zetetic.net/sqlcipher/ref_vacuum.html).
        Sql.Executar(_conexao, null, "VACUUM INTO $destino", ("$destino", destino));

        // Abrir com a senha prova que o backup abre com a chave antiga; o integrity_check prova que
        // ele le. Os dois, antes de a rotacao da proxima semana apagar a chave que o abriria.
        try {
            using var c = AbrirConexao(destino, _senha);

            var cifra = Sql.Escalar(c, null, "PRAGMA cipher_version")?.ToString();
            if (string.IsNullOrWhiteSpace(cifra))
                throw new JournalIndisponivel(MotivoDoJournal.BackupReprovado, "o backup abriu sem cifra");

            var integridade = Sql.Escalar(c, null, "PRAGMA integrity_check")?.ToString();
            if (!string.Equals(integridade, "ok", StringComparison.Ordinal))
                throw new JournalIndisponivel(MotivoDoJournal.BackupReprovado,
                    "o backup reprovou no integrity_check: " + integridade);

            var noBackup = UltimaLocalSequence(c);
            if (noBackup != ultimaLocalSequence)
                throw new JournalIndisponivel(MotivoDoJournal.BackupReprovado,
                    $"o backup tem a local_sequence {noBackup}, e o journal tem {ultimaLocalSequence}");
        } catch (Exception ex) when (ex is JournalIndisponivel or SqliteException) {
            // O pool entregaria o handle de um arquivo apagado.
            SqliteConnection.ClearAllPools();
            // Only this file is deleted on failure; older backups stay untouched because pruning
            // has not run yet.
            File.Delete(destino);
            throw ex as JournalIndisponivel
                ?? new JournalIndisponivel(MotivoDoJournal.BackupReprovado, "o backup do journal nao abriu com a chave", ex);
        }

        byte[] hash;
        using (var arquivo = File.OpenRead(destino))
            hash = SHA256.HashData(arquivo);
        // Pruning runs only after the new copy has passed every check and been hashed, so a failed
        // backup never costs an older good one.
        PodarBackups();
        return new ResultadoDoBackup(destino, Tamanho(destino), Convert.ToHexStringLower(hash), ultimaLocalSequence);
    }

    // "Ultimos 7" literal. So apaga o que casa hub-*.db de DENTRO da pasta de backups.
    private void PodarBackups() {
        // Names start with a fixed-width UTC stamp, so ordinal descending order is newest first.
        // Math.Max keeps at least one file even when BackupsRetidos is zero or negative, so the
        // backup just taken is never pruned.
        foreach (var antigo in Directory.GetFiles(PastaDeBackups, "hub-*.db")
                                        .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                                        .Skip(Math.Max(1, _opcoes.BackupsRetidos)))
            File.Delete(antigo);
    }

    private static long UltimaLocalSequence(SqliteConnection c) {
        var tem = Convert.ToInt64(Sql.Escalar(c, null,
            "select count(*) from sqlite_master where type = 'table' and name = 'contador'"), CultureInfo.InvariantCulture);
        // A journal from before the migration that creates contador reports 0, so parity between
        // an old journal and its backup still holds.
        return tem == 0
            ? 0
            : Convert.ToInt64(Sql.Escalar(c, null, "select valor from contador where nome = 'local_sequence'") ?? 0L,
                CultureInfo.InvariantCulture);
    }

    private static long Tamanho(string caminho)
        => File.Exists(caminho) ? new FileInfo(caminho).Length : 0;

    private static long EspacoLivre(string caminho)
        => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(caminho))!).AvailableFreeSpace;
}
