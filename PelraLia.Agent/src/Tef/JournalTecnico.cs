using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PelraLia.Agent.Tef;

/// <summary>
/// O journal interno do TEF (<c>agente.db</c>): SQLCipher, WAL e <c>synchronous=FULL</c>.
/// </summary>
/// <remarks>
/// Um único escritor por arquivo — a trava verdadeira é o arquivo <c>.trava</c> exclusivo
/// ligado ao abrir, que vale <strong>a vida do processo inteiro</strong>.
/// Toda operação é chaveada pelo <strong>device_operation_id</strong>.
/// </remarks>
public sealed class JournalTecnico : IDisposable
{
    /// <summary>O nome do arquivo do journal.</summary>
    public const string NomeDoArquivo = "agente.db";

    /// <summary>A pasta dos backups que o <c>VACUUM INTO</c> deixa.</summary>
    public const string PastaDeBackup = "agente-backup";

    /// <summary>Quantos backups sobram.</summary>
    public const int BackupsGuardados = 7;

    /// <summary>Tempo que a operação entregue fica no journal.</summary>
    public static readonly TimeSpan Retencao = TimeSpan.FromDays(30);

    /// <summary>De quando o backup do dia saiu, pelo nome — não pela data do arquivo, que cópia e antivírus mudam.</summary>
    private static DateTimeOffset InstanteDoBackup(string arquivo) =>
        DateTimeOffset.TryParseExact(
            Path.GetFileNameWithoutExtension(arquivo)["agente-".Length..],
            "yyyyMMdd-HHmmss-fff",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out var em)
            ? em
            : DateTimeOffset.MinValue;

    /// <summary>A cada 24 h, e só havendo operação gravada.</summary>
    public static readonly TimeSpan IntervaloDeBackup = TimeSpan.FromDays(1);

    /// <summary>A versão do esquema, gravada em <c>PRAGMA user_version</c>.</summary>
    internal const int VersaoDoEsquema = 1;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names. The converter stores enums by name, so
    /// what is stored stays tied to the enum member names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly SqliteConnection _conexao;
    private readonly FileStream _trava;
    private readonly TimeProvider _relogio;
    private readonly Microsoft.Extensions.Logging.ILogger _log;
    private readonly string _pasta;
    private readonly string _senha;
    private bool _fechado;

    /// <summary>Toda operação e toda leitura na conexão atravessam esta trava: uma só conexão, um só cursor por vez.</summary>
    private readonly Lock _escrita = new();

    private JournalTecnico(SqliteConnection conexao, FileStream trava, string pasta, string senha,
        string versaoDaCifra, TimeProvider relogio, Microsoft.Extensions.Logging.ILogger log)
    {
        _conexao = conexao;
        _trava = trava;
        _pasta = pasta;
        _senha = senha;
        VersaoDaCifra = versaoDaCifra;
        _relogio = relogio;
        _log = log;
    }

    /// <summary><c>PRAGMA cipher_version</c>: o que <strong>literalmente</strong> abriu — registrado no log ao abrir.</summary>
    public string VersaoDaCifra { get; }

    /// <summary>O arquivo do journal (<c>agente.db</c> na pasta do journal).</summary>
    public string Arquivo => Path.Combine(_pasta, NomeDoArquivo);

    /// <summary>
    /// Abre o journal de uma pasta. Uma segunda abertura no mesmo computador falha aqui,
    /// pela trava exclusiva.
    /// </summary>
    /// <exception cref="JournalIndisponivel">pasta em disco de rede, journal já aberto por outro processo, SQLite sem a cifra do SQLCipher, chave errada, conferência com defeito ou esquema mais novo.</exception>
    public static JournalTecnico Abrir(string pasta, IChaveDoJournal chave,
        TimeProvider? relogio = null, Microsoft.Extensions.Logging.ILogger? log = null)
    {
        relogio ??= TimeProvider.System;
        log ??= NullLogger.Instance;
        pasta = Path.GetFullPath(pasta);
        ExigirDiscoLocal(pasta);
        Directory.CreateDirectory(pasta);
        FileStream trava;
        try
        {
            // FileShare.None on the .trava file is the single-writer lock. The stream is kept in a
            // field and released only in Dispose or when opening fails, so the lock lasts as long
            // as this object.
            trava = new FileStream(Path.Combine(pasta, NomeDoArquivo + ".trava"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            // An IOException here is read as another process holding the lock.
            throw new JournalIndisponivel("o journal TEF já está aberto por outro processo deste computador", ex);
        }

        SqliteConnection? conexao = null;
        try
        {
            var arquivo = Path.Combine(pasta, NomeDoArquivo);
            // The key provider is told whether the database file already exists, so it can tell a
            // new journal from an existing one.
            var senha = chave.Obter(pasta, File.Exists(arquivo));
            conexao = Conectar(arquivo, senha);
            var versao = Escalar(conexao, "PRAGMA cipher_version");
            // SQLite sem o SQLCipher não responde cipher_version: o resultado vem vazio.
            if (string.IsNullOrWhiteSpace(versao))
            {
                throw new JournalIndisponivel("o SQLite carregado não é o SQLCipher: o journal TEF não abre sem a cifra", null);
            }
            // quick_check is the first read of the database pages, so a wrong key or a damaged
            // file surfaces here, usually as a SqliteException.
            var integridade = Escalar(conexao, "PRAGMA quick_check");
            if (integridade != "ok")
            {
                throw new JournalIndisponivel("o journal TEF falhou na conferência (quick_check: " + integridade + ")", null);
            }
            // Setting journal_mode returns the mode actually in effect. Anything but "wal" is
            // refused rather than silently running in another mode.
            if (!string.Equals(Escalar(conexao, "PRAGMA journal_mode=WAL"), "wal", StringComparison.OrdinalIgnoreCase))
            {
                throw new JournalIndisponivel("o journal TEF não entrou em WAL", null);
            }
            Executar(conexao, "PRAGMA synchronous=FULL");
            Executar(conexao, "PRAGMA foreign_keys=ON");
            Executar(conexao, "PRAGMA busy_timeout=5000");

            // Migration, cleanup and the daily backup run before the journal is handed out. If any
            // of them throws, the catches below close the connection and the lock directly.
            var journal = new JournalTecnico(conexao, trava, pasta, senha, versao, relogio, log);
            journal.Migrar();
            journal.ApagarVencidas();
            journal.FazerBackupSeVencido();
            log.LogInformation("journal TEF aberto: SQLCipher {Versao}, esquema {Esquema}", versao, VersaoDoEsquema);
            return journal;
        }
        catch (SqliteException ex)
        {
            conexao?.Dispose();
            trava.Dispose();
            throw new JournalIndisponivel($"o journal TEF não abre com a chave deste computador (SQLite {ex.SqliteErrorCode})", ex);
        }
        catch
        {
            conexao?.Dispose();
            trava.Dispose();
            throw;
        }
    }

    /// <summary><c>null</c> quando a operação nunca entrou neste PDV.</summary>
    public OperacaoTef? Obter(string deviceOperationId) =>
        Ler("select * from operacao where device_operation_id = $id", ("$id", deviceOperationId)).FirstOrDefault();

    /// <summary>Pelo <strong>id da operação</strong> (coluna única <c>operation_id</c>).</summary>
    public OperacaoTef? ObterPorOperacao(string operationId) =>
        Ler("select * from operacao where operation_id = $id", ("$id", operationId)).FirstOrDefault();

    /// <summary>Operações pendentes de desfecho (<c>Registrada</c>/<c>EmAndamento</c>), da mais antiga.</summary>
    public IReadOnlyList<OperacaoTef> SemDesfecho() => Ler(
        "select * from operacao where estado in ('Registrada', 'EmAndamento') order by criada_em");

    /// <summary>Operações cujo desfecho o hub ainda não reconheceu, da mais antiga.</summary>
    public IReadOnlyList<OperacaoTef> SemAck() => Ler(
        "select * from operacao where estado in ('Registrada', 'EmAndamento', 'Concluida') order by criada_em");

    /// <summary>Operações no estado <c>DoHubAnterior</c>, da mais antiga.</summary>
    public IReadOnlyList<OperacaoTef> DoHubAnterior() => Ler(
        "select * from operacao where estado = 'DoHubAnterior' order by criada_em");

    /// <summary>
    /// Se outra operação já usou o mesmo <c>idDaInteracao</c> ou o mesmo
    /// <c>codigoDeControle</c>.
    /// </summary>
    public bool InteracaoJaUsada(string? idDaInteracao, string? codigoDeControle, string excetoDeviceOperationId)
    {
        // With neither key given there is nothing to compare, so the answer is always false.
        if (string.IsNullOrEmpty(idDaInteracao) && string.IsNullOrEmpty(codigoDeControle))
        {
            return false;
        }
        // The caller's own operation is excluded. The "is not null" guards mean a NULL argument
        // never matches a stored NULL. limit 1 is enough because only existence is needed.
        const string sql = "select * from operacao where device_operation_id <> $exceto and " +
                           "((id_interacao is not null and id_interacao = $id) or " +
                           "(codigo_de_controle is not null and codigo_de_controle = $controle)) limit 1";
        var parametros = new (string, object)[]
        {
            ("$exceto", excetoDeviceOperationId),
            ("$id", idDaInteracao ?? (object)DBNull.Value),
            ("$controle", codigoDeControle ?? (object)DBNull.Value),
        };
        return Ler(sql, parametros).Count > 0;
    }

    /// <summary>A linha do tempo de diagnóstico (<c>transicao</c>), em ordem.</summary>
    public IReadOnlyList<TransicaoTef> Transicoes(string deviceOperationId)
    {
        // Readers share the writer's lock because one connection allows only one active command
        // and reader at a time.
        lock (_escrita)
        {
            ExigirAberto();
            using var cmd = _conexao.CreateCommand();
            cmd.CommandText = "select * from transicao where device_operation_id = $id order by id";
            cmd.Parameters.AddWithValue("$id", deviceOperationId);
            using var r = cmd.ExecuteReader();
            var lista = new List<TransicaoTef>();
            while (r.Read())
            {
                lista.Add(new TransicaoTef(r.GetString(r.GetOrdinal("device_operation_id")),
                    Enum<EstadoDaOperacaoTef>(Texto(r, "estado_antes")),
                    Enum<EstadoDaOperacaoTef>(Texto(r, "estado_depois"))!.Value,
                    Enum<DesfechoTef>(Texto(r, "desfecho")),
                    Texto(r, "detalhe"),
                    Instante(Texto(r, "em"))!.Value));
            }
            return lista;
        }
    }

    /// <summary>
    /// Grava a operação recém-criada e a primeira transição — as duas na mesma transação
    /// do SQLite.
    /// </summary>
    public void Inserir(OperacaoTef op)
    {
        // The row and its first transition share one transaction. A duplicate device_operation_id
        // or operation_id throws before commit and nothing is kept.
        lock (_escrita)
        {
            ExigirAberto();
            using var tx = _conexao.BeginTransaction();
            using (var cmd = _conexao.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = """
                    insert into operacao (device_operation_id, operation_id, provedor, tipo, hash_do_pedido, parametros, estado,
                        desfecho, resultado, id_interacao, codigo_de_controle, codigo_da_falha, detalhe, criada_em, iniciada_em,
                        concluida_em, recebida_pelo_hub_em, atualizada_em)
                    values ($device, $operation, $provedor, $tipo, $hash, $parametros, $estado, $desfecho, $resultado, $interacao,
                        $controle, $falha, $detalhe, $criada, $iniciada, $concluida, $recebida, $atualizada)
                    """;
                Parametros(cmd, op);
                cmd.ExecuteNonQuery();
            }
            // The first transition has no previous state, so estado_antes is stored as NULL.
            Transicao(tx, op.DeviceOperationId, antes: null, op);
            tx.Commit();
        }
    }

    /// <summary>
    /// A barreira na virada de estado: a transição entra na tabela <c>transicao</c> e a
    /// operação embaixo atualiza, na <strong>mesma transação</strong>, com
    /// <c>synchronous=FULL</c>. Falha se a operação já não estiver no estado de antes.
    /// </summary>
    public OperacaoTef Gravar(OperacaoTef antes, OperacaoTef depois, string? motivo = null)
    {
        lock (_escrita)
        {
            ExigirAberto();
            using var tx = _conexao.BeginTransaction();
            using (var cmd = _conexao.CreateCommand())
            {
                cmd.Transaction = tx;
                // A guarda de estado anterior impede o erro clássico: duas transições
                // olhando o mesmo estado antigo e gravando um estado válido e outro falso.
                cmd.CommandText = """
                    update operacao set estado = $estado, desfecho = $desfecho, resultado = $resultado, id_interacao = $interacao,
                        codigo_de_controle = $controle, codigo_da_falha = $falha, detalhe = $detalhe, iniciada_em = $iniciada,
                        concluida_em = $concluida,
                        recebida_pelo_hub_em = $recebida, atualizada_em = $atualizada
                    where device_operation_id = $device and estado = $estadoAntes
                    """;
                Parametros(cmd, depois);
                cmd.Parameters.AddWithValue("$estadoAntes", antes.Estado.ToString());
                // The update matches only while the row is still in antes.Estado. Zero rows means
                // another transition already moved it, or the row is gone. The throw leaves the
                // transaction uncommitted, and disposing it rolls back, so no transition line is
                // written for it.
                if (cmd.ExecuteNonQuery() != 1)
                {
                    throw new InvalidOperationException(
                        $"a operação {antes.DeviceOperationId} não estava em {antes.Estado}");
                }
            }
            // The history line is written in the same transaction as the update, so the state and
            // its timeline commit or vanish together.
            Transicao(tx, depois.DeviceOperationId, antes.Estado, depois, motivo);
            tx.Commit();
            return depois;
        }
    }

    /// <summary>
    /// Apaga operação <c>Entregue</c> recebida pelo hub há mais de <see cref="Retencao"/>.
    /// </summary>
    public int ApagarVencidas()
    {
        lock (_escrita)
        {
            ExigirAberto();
            using var cmd = _conexao.CreateCommand();
            // Deleting an operation also deletes its transicao rows through on delete cascade.
            // That relies on foreign_keys=ON being set when the connection opens.
            cmd.CommandText = "delete from operacao where estado = 'Entregue' and recebida_pelo_hub_em < $corte";
            // The cutoff is compared as text. This is correct only because Gravavel always writes
            // UTC with a 'Z' suffix and seven fractional digits, so string order equals time
            // order. Rows with a NULL recebida_pelo_hub_em never match.
            cmd.Parameters.AddWithValue("$corte", Gravavel(_relogio.GetUtcNow() - Retencao));
            var apagadas = cmd.ExecuteNonQuery();
            if (apagadas > 0)
            {
                _log.LogInformation("journal TEF: {Quantas} operação(ões) entregue(s) há mais de 30 dias apagada(s)", apagadas);
            }
            return apagadas;
        }
    }

    /// <summary>
    /// Backup a quente por <c>VACUUM INTO</c>, conferido com <c>integrity_check</c>, sem
    /// sobrescrever o anterior e girando <see cref="BackupsGuardados"/>.
    /// </summary>
    public string FazerBackup()
    {
        lock (_escrita)
        {
            ExigirAberto();
            var pasta = Path.Combine(_pasta, PastaDeBackup);
            Directory.CreateDirectory(pasta);
            var destino = Path.Combine(pasta,
                "agente-" + _relogio.GetUtcNow().UtcDateTime.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".db");
            var ocupado = new FileInfo(Arquivo).Length +
                (File.Exists(Arquivo + "-wal") ? new FileInfo(Arquivo + "-wal").Length : 0);
            var livre = new DriveInfo(Path.GetPathRoot(pasta)!).AvailableFreeSpace;
            // Backup needs room for twice the main file plus its WAL, plus 1 MiB (1 << 20).
            // Example: a 10 MB file and a 2 MB WAL need 24 MB + 1 MiB free, or an IOException is
            // thrown before VACUUM INTO starts.
            if (livre < (2 * ocupado) + (1 << 20))
            {
                throw new IOException($"sem espaço para o backup do journal TEF ({livre / 1024} KB livres)");
            }
            using (var cmd = _conexao.CreateCommand())
            {
                // VACUUM INTO writes a new, compacted copy from a live connection while holding
                // the lock, so no write lands halfway through.
                cmd.CommandText = "VACUUM INTO $destino"; // levanta se já existir: o nome tem milissegundos
                cmd.Parameters.AddWithValue("$destino", destino);
                cmd.ExecuteNonQuery();
            }
            // The copy is reopened with the same password. This proves it decrypts with the
            // current key, and the full integrity_check runs on the copy before any older backup
            // is deleted.
            using (var conferido = Conectar(destino, _senha))
            {
                var integridade = Escalar(conferido, "PRAGMA integrity_check");
                if (integridade != "ok")
                {
                    throw new IOException("o backup do journal TEF saiu com defeito (integrity_check: " + integridade + ")");
                }
            }
            // Os mais antigos saem pelo nome, que é o instante do backup — não pela data do
            // arquivo, que cópia e antivírus mudam.
            foreach (var velho in Directory.GetFiles(pasta, "agente-*.db").Order(StringComparer.Ordinal)
                         .SkipLast(BackupsGuardados))
            {
                // Rotation only runs after the new copy has passed the check, so a faulty backup
                // never pushes out a good one.
                File.Delete(velho);
            }
            _log.LogInformation("journal TEF: backup conferido em {Destino}", destino);
            return destino;
        }
    }

    /// <summary>
    /// Backup só se <strong>já passou pelo menos um dia</strong> desde o último (ou não há
    /// nenhum) e o arquivo tem operação dentro.
    /// </summary>
    /// <remarks>
    /// Falha de disco, de acesso ou do SQLite não derruba quem chamou: vai para o log e
    /// devolve <c>null</c>.
    /// </remarks>
    public string? FazerBackupSeVencido()
    {
        var pasta = Path.Combine(_pasta, PastaDeBackup);
        // The newest backup is found by parsing file names. An empty folder (DefaultIfEmpty gives
        // default, which is MinValue) or an unparseable name counts as MinValue, so the next check
        // sees a huge gap and a backup is due.
        var ultimo = Directory.Exists(pasta)
            ? Directory.GetFiles(pasta, "agente-*.db").Select(InstanteDoBackup).DefaultIfEmpty().Max()
            : DateTimeOffset.MinValue;
        // The gap is measured on the injected clock. A backup made 23 h ago skips, and one made 24
        // h ago or more proceeds.
        if (_relogio.GetUtcNow() - ultimo < IntervaloDeBackup)
        {
            return null;
        }
        // A journal with no operation rows is never backed up, so a fresh station does not fill
        // the folder with empty copies.
        if (Ler("select * from operacao limit 1").Count == 0)
        {
            return null;
        }
        try
        {
            return FazerBackup();
        }
        catch (Exception ex) when (ex is IOException or SqliteException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex, "journal TEF: o backup do dia falhou");
            return null;
        }
    }

    /// <summary>
    /// Conferência periódica: o <c>quick_check</c> da <strong>conexão aberta</strong>.
    /// </summary>
    public void ConferirIntegridade()
    {
        lock (_escrita)
        {
            ExigirAberto();
            var veredito = Escalar(_conexao, "PRAGMA quick_check");
            if (veredito != "ok")
            {
                throw new JournalIndisponivel("o journal TEF falhou na conferência periódica (quick_check: " + veredito + ")", null);
            }
        }
    }

    public void Dispose()
    {
        // Dispose takes the same lock as every operation, so it never closes the connection under
        // a running command. A second call returns early.
        lock (_escrita)
        {
            if (_fechado)
            {
                return;
            }
            _fechado = true;
            _conexao.Dispose();
            _trava.Dispose();
        }
    }

    // --- esquema ---

    /// <summary>
    /// Cria o esquema num journal novo. Um journal criado por uma versão mais nova não
    /// abre aqui.
    /// </summary>
    private void Migrar()
    {
        // A new file reports user_version 0, so it gets the full schema. The null fallback covers
        // an empty scalar.
        var versao = int.Parse(Escalar(_conexao, "PRAGMA user_version") ?? "0", CultureInfo.InvariantCulture);
        if (versao == VersaoDoEsquema)
        {
            return;
        }
        // A newer schema is refused rather than opened, so this code never writes to tables it
        // does not know.
        if (versao > VersaoDoEsquema)
        {
            throw new JournalIndisponivel($"o journal TEF é de uma versão mais nova do Conector (esquema {versao}); atualize o Conector", null);
        }
        if (versao > 0)
        {
            // An existing journal with an older schema is backed up before any change. This backup
            // is not guarded, so its failure stops opening.
            FazerBackup(); // antes de alterar o esquema
        }
        lock (_escrita)
        {
            using var tx = _conexao.BeginTransaction();
            using var cmd = _conexao.CreateCommand();
            cmd.Transaction = tx;
            // id_interacao tem índice: InteracaoJaUsada procura por ele.
            cmd.CommandText = """
                create table operacao (
                    device_operation_id text primary key,
                    operation_id text not null unique,
                    provedor text not null,
                    tipo text not null,
                    hash_do_pedido text not null,
                    parametros text not null,
                    estado text not null,
                    desfecho text,
                    resultado text,
                    id_interacao text,
                    codigo_de_controle text,
                    codigo_da_falha text,
                    detalhe text,
                    criada_em text not null,
                    iniciada_em text,
                    concluida_em text,
                    recebida_pelo_hub_em text,
                    atualizada_em text not null
                );
                create index operacao_estado on operacao (estado);
                create index operacao_interacao on operacao (id_interacao);
                create table transicao (
                    id integer primary key,
                    device_operation_id text not null references operacao (device_operation_id) on delete cascade,
                    estado_antes text,
                    estado_depois text not null,
                    desfecho text,
                    detalhe text,
                    em text not null
                );
                create index transicao_operacao on transicao (device_operation_id);
                PRAGMA user_version = 1;
                """;
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
    }

    private void Transicao(SqliteTransaction tx, string deviceOperationId, EstadoDaOperacaoTef? antes,
        OperacaoTef depois, string? motivo = null)
    {
        using var cmd = _conexao.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            insert into transicao (device_operation_id, estado_antes, estado_depois, desfecho, detalhe, em)
            values ($device, $antes, $depois, $desfecho, $detalhe, $em)
            """;
        cmd.Parameters.AddWithValue("$device", deviceOperationId);
        cmd.Parameters.AddWithValue("$antes", antes?.ToString() ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$depois", depois.Estado.ToString());
        cmd.Parameters.AddWithValue("$desfecho", depois.Desfecho?.ToString() ?? (object)DBNull.Value);
        // An explicit motivo takes precedence over the operation's own Detalhe in the history
        // line.
        cmd.Parameters.AddWithValue("$detalhe", motivo ?? depois.Detalhe ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$em", Gravavel(depois.AtualizadaEm));
        cmd.ExecuteNonQuery();
    }

    private static void Parametros(SqliteCommand cmd, OperacaoTef op)
    {
        cmd.Parameters.AddWithValue("$device", op.DeviceOperationId);
        cmd.Parameters.AddWithValue("$operation", op.OperationId);
        cmd.Parameters.AddWithValue("$provedor", op.Provedor);
        cmd.Parameters.AddWithValue("$tipo", op.Tipo.ToString());
        cmd.Parameters.AddWithValue("$hash", op.HashDoPedido);
        cmd.Parameters.AddWithValue("$parametros", JsonSerializer.Serialize(op.Parametros, Json));
        cmd.Parameters.AddWithValue("$estado", op.Estado.ToString());
        cmd.Parameters.AddWithValue("$desfecho", op.Desfecho?.ToString() ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$resultado", op.Resultado is null ? (object)DBNull.Value : JsonSerializer.Serialize(op.Resultado, Json));
        cmd.Parameters.AddWithValue("$interacao", op.IdDaInteracao ?? (object)DBNull.Value);
        // codigo_de_controle is taken from Resultado, so it stays NULL until a result exists.
        cmd.Parameters.AddWithValue("$controle", op.Resultado?.CodigoDeControle ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$falha", op.CodigoDaFalha ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$detalhe", op.Detalhe ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$criada", Gravavel(op.CriadaEm));
        cmd.Parameters.AddWithValue("$iniciada", GravavelOuNulo(op.IniciadaEm) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$concluida", GravavelOuNulo(op.ConcluidaEm) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$recebida", GravavelOuNulo(op.RecebidaPeloHubEm) ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$atualizada", Gravavel(op.AtualizadaEm));
    }

    private List<OperacaoTef> Ler(string sql, params (string, object)[] parametros)
    {
        // The whole result is read into a list inside the lock, so no open reader escapes the
        // lock.
        lock (_escrita)
        {
            ExigirAberto();
            using var cmd = _conexao.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (nome, valor) in parametros)
            {
                cmd.Parameters.AddWithValue(nome, valor);
            }
            using var r = cmd.ExecuteReader();
            var lista = new List<OperacaoTef>();
            while (r.Read())
            {
                // resultado is kept as JSON text. NULL means no result yet, and it is deserialized
                // only when present.
                var resultado = Texto(r, "resultado");
                lista.Add(new OperacaoTef
                {
                    DeviceOperationId = r.GetString(r.GetOrdinal("device_operation_id")),
                    OperationId = r.GetString(r.GetOrdinal("operation_id")),
                    Provedor = r.GetString(r.GetOrdinal("provedor")),
                    Tipo = Enum<TipoDeOperacaoTef>(Texto(r, "tipo"))!.Value,
                    HashDoPedido = r.GetString(r.GetOrdinal("hash_do_pedido")),
                    Parametros = JsonSerializer.Deserialize<ParametrosDaOperacaoTef>(r.GetString(r.GetOrdinal("parametros")), Json)!,
                    Estado = Enum<EstadoDaOperacaoTef>(Texto(r, "estado"))!.Value,
                    Desfecho = Enum<DesfechoTef>(Texto(r, "desfecho")),
                    Resultado = resultado is null ? null : JsonSerializer.Deserialize<ResultadoTef>(resultado, Json),
                    IdDaInteracao = Texto(r, "id_interacao"),
                    CodigoDaFalha = Texto(r, "codigo_da_falha"),
                    Detalhe = Texto(r, "detalhe"),
                    CriadaEm = Instante(Texto(r, "criada_em"))!.Value,
                    IniciadaEm = Instante(Texto(r, "iniciada_em")),
                    ConcluidaEm = Instante(Texto(r, "concluida_em")),
                    RecebidaPeloHubEm = Instante(Texto(r, "recebida_pelo_hub_em")),
                    AtualizadaEm = Instante(Texto(r, "atualizada_em"))!.Value,
                });
            }
            return lista;
        }
    }

    // --- conexão ---

    /// <summary>
    /// Abre a conexão do SQLCipher pelo <c>SqliteConnectionStringBuilder</c> (nunca string
    /// crua), sem pool. <c>WAL</c> e <c>synchronous=FULL</c> vêm depois, em quem chama.
    /// </summary>
    private static SqliteConnection Conectar(string arquivo, string senha)
    {
        PelraLia.Hub.Journal.SqlCipher.Carregar();
        // Pooling is off, so disposing the connection closes the file for real. The key also goes
        // through the builder, which escapes it instead of relying on string concatenation.
        var conexao = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = arquivo,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = senha,
            Pooling = false,
        }.ToString());
        conexao.Open();
        return conexao;
    }

    /// <summary>
    /// O journal em WAL só fica em disco local: caminho UNC ou unidade de rede é recusado.
    /// </summary>
    private static void ExigirDiscoLocal(string pasta)
    {
        // UNC paths are rejected before DriveInfo is used, since a \\server root is not a local
        // drive letter.
        if (pasta.StartsWith(@"\\", StringComparison.Ordinal) ||
            new DriveInfo(Path.GetPathRoot(pasta)!).DriveType == DriveType.Network)
        {
            throw new JournalIndisponivel($"o journal TEF só fica em disco local, e {pasta} é da rede", null);
        }
    }

    /// <summary>
    /// Every public entry point calls this inside the lock, so a disposed journal throws
    /// ObjectDisposedException instead of using a closed connection.
    /// </summary>
    private void ExigirAberto() => ObjectDisposedException.ThrowIf(_fechado, this);

    // --- serialização dos campos das tabelas ---

    private static string Gravavel(DateTimeOffset instante) =>
        instante.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    private static string? GravavelOuNulo(DateTimeOffset? instante) => instante is { } i ? Gravavel(i) : null;

    /// <summary>
    /// Stored strings carry 'Z'. AssumeUniversal and AdjustToUniversal make sure the parsed value
    /// has offset zero.
    /// </summary>
    private static DateTimeOffset? Instante(string? texto) =>
        texto is null ? null : DateTimeOffset.Parse(texto, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// A stored name that no longer exists in the enum throws here, so reading that row fails.
    /// </summary>
    private static T? Enum<T>(string? texto) where T : struct, Enum =>
        texto is null ? null : System.Enum.Parse<T>(texto);

    /// <summary>
    /// A database NULL comes back as C# null, which Enum and Instante pass through as null.
    /// </summary>
    private static string? Texto(SqliteDataReader r, string coluna)
    {
        var indice = r.GetOrdinal(coluna);
        return r.IsDBNull(indice) ? null : r.GetString(indice);
    }

    private static string? Escalar(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // No result row gives null. This is how the cipher_version check detects a build without
        // SQLCipher.
        return cmd.ExecuteScalar()?.ToString();
    }

    private static void Executar(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }
}
