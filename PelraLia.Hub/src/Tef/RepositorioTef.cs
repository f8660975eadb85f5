/*
 * Keeps card-payment attempts and their cancellations as rows of tentativa_tef in SQLite, and
 * appends each state change to transicao_tef as a timestamped log. Inserir records a new attempt
 * in CREATED. Transitar checks each move against the Permitidas table and applies it with an
 * update that matches only the expected prior state. Every write uses the caller's connection and
 * optional transaction, so a row update and its log entry commit or roll back together. Reads turn
 * rows into TentativaTef through Mapear; Ler and the list queries also attach the latest refused
 * manager decision.
 */
namespace PelraLia.Hub.Tef;

using Microsoft.Data.Sqlite;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Sincronizacao;

/// <summary>
/// Holds no instance state: the transition table is fixed, and all persistent state lives in the
/// tables reached through the connection passed to each call.
/// </summary>
internal static class RepositorioTef
{
    // CREATED -> STARTED -> AWAITING_CUSTOMER -> {CONFIRMED, DENIED, CANCELLED, FAILED_NO_EFFECT, UNKNOWN}
    // UNKNOWN -> {CONFIRMED, ABANDONED}
    private static readonly Dictionary<EstadoDaTentativa, EstadoDaTentativa[]> Permitidas = new()
    {
        [EstadoDaTentativa.Created] = [EstadoDaTentativa.Started, EstadoDaTentativa.Refused],
        [EstadoDaTentativa.Started] = [EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.FailedNoEffect],
        [EstadoDaTentativa.AwaitingCustomer] =
        [
            EstadoDaTentativa.Confirmed, EstadoDaTentativa.Denied, EstadoDaTentativa.Cancelled,
            EstadoDaTentativa.FailedNoEffect, EstadoDaTentativa.Unknown,
        ],
        [EstadoDaTentativa.Unknown] = [EstadoDaTentativa.Confirmed, EstadoDaTentativa.Abandoned],

        [EstadoDaTentativa.Confirmed] = [EstadoDaTentativa.Unknown],
        [EstadoDaTentativa.Denied] = [EstadoDaTentativa.Unknown],
        [EstadoDaTentativa.Cancelled] = [EstadoDaTentativa.Unknown],
        [EstadoDaTentativa.FailedNoEffect] = [EstadoDaTentativa.Unknown],
        [EstadoDaTentativa.Abandoned] = [EstadoDaTentativa.Unknown],
    };

    /// <summary>
    /// Flattens the table into one pair per allowed move, so Unknown contributes (Unknown,
    /// Confirmed) and (Unknown, Abandoned).
    /// </summary>
    public static IEnumerable<(EstadoDaTentativa De, EstadoDaTentativa Para)> Transicoes
        => Permitidas.SelectMany(p => p.Value.Select(para => (p.Key, para)));

    /// <summary>
    /// A state that is not a key, such as Refused, has no exits, so every move out of it returns
    /// false.
    /// </summary>
    public static bool Permitida(EstadoDaTentativa de, EstadoDaTentativa para)
        => Permitidas.TryGetValue(de, out var destinos) && destinos.Contains(para);

    /// <summary>
    /// True only for a move into Unknown from a state that TentativaTef.EstadoAberto reports as
    /// closed. Transitar requires exactly these moves to carry a cloud code.
    /// </summary>
    private static bool VoltaAConferir(EstadoDaTentativa de, EstadoDaTentativa para)
        => para == EstadoDaTentativa.Unknown && !TentativaTef.EstadoAberto(de);

    /// <summary>
    /// This is the only way to send a closed attempt back to Unknown, because it always passes
    /// codigoDaNuvem as conferirPelaNuvem. A plain Transitar call for the same move is rejected.
    /// </summary>
    public static void VoltarAConferir(SqliteConnection c, SqliteTransaction? tx,
        string operationId, EstadoDaTentativa de, string codigoDaNuvem, string motivo,
        MarcaDeTempo marca)
        => Transitar(c, tx, operationId, de, EstadoDaTentativa.Unknown, motivo, marca,
            conferirPelaNuvem: codigoDaNuvem);

    // ---- intencao -----------------------------------------------------------

    public static void Inserir(SqliteConnection c, SqliteTransaction? tx, NovaTentativa n, MarcaDeTempo marca)
    {
        // The row starts in CREATED with the creation and update times both set to the same stamp.
        // Optional amount, form and financing values are stored as null when absent.
        Sql.Executar(c, tx,
            """
            insert into tentativa_tef
              (operation_id, tipo, pagamento_id, terminal_id, venda_id, idempotency_key, payload_hash, pedido,
               device_operation_id, provedor, valor, forma, parcelas, financiamento, autorizacao_do_gerente_id,
               estado, criada_em_utc, atualizada_em_utc)
            values ($op, $tipo, $pagamento, $terminal, $venda, $chave, $hash, $pedido,
                    $device, $provedor, $valor, $forma, $parcelas, $financiamento, $autorizacao,
                    'CREATED', $em, $em)
            """,
            ("$op", n.OperationId),
            ("$tipo", Vocabulario.Texto(n.Tipo)),
            ("$pagamento", n.PagamentoId),
            ("$terminal", n.TerminalId),
            ("$venda", n.VendaId),
            ("$chave", n.IdempotencyKey),
            ("$hash", n.PayloadHash),
            ("$pedido", TextoCanonico.De(n.Pedido)),
            ("$device", n.DeviceOperationId),
            ("$provedor", Vocabulario.ProvedorElgin),
            ("$valor", n.Valor is { } v ? Dinheiro.Texto(v) : null),
            ("$forma", n.Forma is { } f ? Vocabulario.Texto(f) : null),
            ("$parcelas", n.Parcelas),
            ("$financiamento", n.Financiamento is { } fi ? Vocabulario.Texto(fi) : null),
            ("$autorizacao", n.AutorizacaoDoGerenteId),
            ("$em", marca.Utc));

        // The first log entry has a null origin state, so the history of each attempt begins at
        // CREATED.
        RegistrarTransicao(c, tx, n.OperationId, null, EstadoDaTentativa.Created, "intencao gravada", marca);
    }

    // ---- projecao -----------------------------------------------------------

    public static void Transitar(SqliteConnection c, SqliteTransaction? tx, string operationId,
        EstadoDaTentativa de, EstadoDaTentativa para, string motivo, MarcaDeTempo marca,
        Efeitos? efeitos = null, string? conferirPelaNuvem = null)
    {
        // Rejects a move that is missing from the table. It also rejects a cloud code that does
        // not match the kind of move: a code is required when VoltaAConferir is true and forbidden
        // otherwise. For example, Confirmed -> Unknown passes only if EstadoAberto(Confirmed) is
        // false and a code is given. Unknown -> Confirmed passes only without a code.
        if (!Permitida(de, para) || VoltaAConferir(de, para) != (conferirPelaNuvem != null))
        {
            throw new InvalidOperationException(
                $"transicao invalida na tentativa {operationId}: {Vocabulario.Texto(de)} -> {Vocabulario.Texto(para)}");
        }

        // With no effects supplied, every effect parameter is null, so the coalesce clauses below
        // leave those columns unchanged.
        var e = efeitos ?? new Efeitos();
        // The coalesce order differs by column. conferir_pela_nuvem keeps the first code ever
        // written. The other effect columns take a new non-null value and keep the old one when
        // the new value is null. For a cancellation, the original's amount overwrites valor. The
        // estado = $de filter makes the update a compare-and-set against concurrent writers.
        var alteradas = Sql.Executar(c, tx,
            """
            update tentativa_tef
               set estado = $para, motivo = $motivo, atualizada_em_utc = $em,
                   conferir_pela_nuvem = coalesce(conferir_pela_nuvem, $conferir),
                   registro = coalesce($registro, registro),
                   resultado_hash = coalesce($hashResultado, resultado_hash),
                   recusa_codigo = coalesce($recusaCodigo, recusa_codigo),
                   recusa_mensagem = coalesce($recusaMensagem, recusa_mensagem),
                   falha_codigo = coalesce($falhaCodigo, falha_codigo),
                   falha_mensagem = coalesce($falhaMensagem, falha_mensagem),
                   impressora = coalesce($impressora, impressora),
                   largura_do_papel_mm = coalesce($largura, largura_do_papel_mm),
                   original_nsu = coalesce($originalNsu, original_nsu),
                   original_data_hora = coalesce($originalData, original_data_hora),
                   valor = coalesce($originalValor, valor)
             where operation_id = $op and estado = $de
            """,
            ("$para", Vocabulario.Texto(para)),
            ("$motivo", motivo),
            ("$em", marca.Utc),
            ("$conferir", conferirPelaNuvem),
            ("$registro", e.Registro is null ? null : TextoCanonico.De(e.Registro.ParaJson())),
            ("$hashResultado", e.ResultadoHash),
            ("$recusaCodigo", e.Recusa?.Codigo),
            ("$recusaMensagem", e.Recusa?.Mensagem),
            ("$falhaCodigo", e.Falha?.Codigo),
            ("$falhaMensagem", e.Falha?.Mensagem),

            // Gravados a uma vez, no desfecho. Se a transacao falhar, ninguem viu.
            ("$impressora", e.Impressora?.Nome),
            ("$largura", e.Impressora?.LarguraDoPapelMm),
            ("$originalNsu", e.Original?.Nsu),
            ("$originalData", e.Original?.DataHoraDoProvedor),
            ("$originalValor", e.Original is { } orig ? Dinheiro.Texto(orig.Valor) : null),
            ("$op", operationId),
            ("$de", Vocabulario.Texto(de)));

        // Zero rows means the attempt does not exist or already left the expected state. Throwing
        // here stops the log from recording a move that never happened.
        if (alteradas != 1)
        {
            throw new InvalidOperationException($"a tentativa {operationId} nao estava mais em {Vocabulario.Texto(de)}");
        }

        // This runs only after the update succeeded, so transicao_tef holds one entry per applied
        // move, in the order the moves occurred.
        RegistrarTransicao(c, tx, operationId, de, para, motivo, marca);
    }

    /// <summary>
    /// Changes only the reason and the update time, and only while the attempt is still in the
    /// given state. A mismatch silently updates nothing and writes no log entry.
    /// </summary>
    public static void AnotarMotivo(SqliteConnection c, SqliteTransaction? tx,
        string operationId, EstadoDaTentativa estado, string motivo, MarcaDeTempo marca)
        => Sql.Executar(c, tx,
            "update tentativa_tef set motivo = $motivo, atualizada_em_utc = $em where operation_id = $op and estado = $estado",
            ("$motivo", motivo), ("$em", marca.Utc), ("$op", operationId),
            ("$estado", Vocabulario.Texto(estado)));

    /// <summary>
    /// Stores the full timestamp, including local time, time zone, clock source and drift, so that
    /// each logged move can later be checked against the clock that produced it.
    /// </summary>
    private static void RegistrarTransicao(SqliteConnection c, SqliteTransaction? tx,
        string operationId, EstadoDaTentativa? de, EstadoDaTentativa para, string motivo, MarcaDeTempo marca)
        => Sql.Executar(c, tx,
            """
            insert into transicao_tef
              (operation_id, de, para, motivo, em_utc, em_local, fuso, origem_do_relogio, desvio_ms)
            values ($op, $de, $para, $motivo, $utc, $local, $fuso, $origem, $desvio)
            """,
            ("$op", operationId),
            ("$de", de is { } d ? Vocabulario.Texto(d) : null),
            ("$para", Vocabulario.Texto(para)),
            ("$motivo", motivo),
            ("$utc", marca.Utc),
            ("$local", marca.Local),
            ("$fuso", marca.Fuso),
            ("$origem", marca.Origem),
            ("$desvio", marca.DesvioMs));

    // ---- desfecho duvidoso --------------------------------------------------

    public static void GuardarEvidencia(SqliteConnection c, SqliteTransaction? tx,
        string operationId, EvidenciaDoAgente evidencia, string hash, string motivo, MarcaDeTempo marca)
    {
        // Evidence can be stored once: only while the attempt is UNKNOWN and has no result hash
        // yet. A result hash set earlier by Transitar also blocks it.
        var alteradas = Sql.Executar(c, tx,
            """
            update tentativa_tef
               set evidencia_do_agente = $evidencia, resultado_hash = $hash, motivo = $motivo, atualizada_em_utc = $em
             where operation_id = $op and estado = 'UNKNOWN' and resultado_hash is null
            """,
            ("$evidencia", TextoCanonico.De(evidencia.ParaJson())),
            ("$hash", hash),
            ("$motivo", motivo),
            ("$em", marca.Utc),
            ("$op", operationId));

        // A second call, or a call after the state moved on, changes zero rows and throws instead
        // of overwriting earlier evidence.
        if (alteradas != 1)
        {
            throw new InvalidOperationException($"a tentativa {operationId} nao e mais um desconhecido sem resultado");
        }
    }

    /// <summary>
    /// Coalesce keeps the first acknowledgement time, so repeated calls are harmless. There is no
    /// state filter.
    /// </summary>
    public static void MarcarAckAoAgente(SqliteConnection c, SqliteTransaction? tx, string operationId, MarcaDeTempo marca)
        => Sql.Executar(c, tx,
            "update tentativa_tef set ack_ao_agente_em_utc = coalesce(ack_ao_agente_em_utc, $em) where operation_id = $op",
            ("$em", marca.Utc), ("$op", operationId));

    /// <summary>
    /// Overwrites the job and outcome on every call. Mapear treats only ENTREGUE as delivered, so
    /// FALHOU reads as false.
    /// </summary>
    public static void MarcarViaDoCliente(SqliteConnection c, SqliteTransaction? tx,
        string operationId, string trabalho, bool entregue)
        => Sql.Executar(c, tx,
            "update tentativa_tef set via_do_cliente_trabalho = $trabalho, via_do_cliente = $via where operation_id = $op",
            ("$trabalho", trabalho), ("$via", entregue ? "ENTREGUE" : "FALHOU"), ("$op", operationId));

    // ---- leitura ------------------------------------------------------------

    public static TentativaTef? Ler(SqliteConnection c, SqliteTransaction? tx, string operationId)
        => Sql.Consultar(c, tx, "select * from tentativa_tef where operation_id = $op", Mapear, ("$op", operationId))
            .Select(t => ComDecisaoRecusada(c, tx, t)).SingleOrDefault();

    /// <summary>
    /// Unlike Ler, this does not attach the refused decision, so DecisaoRecusada keeps whatever
    /// default TentativaTef gives it. SingleOrDefault throws if two rows share the key.
    /// </summary>
    public static TentativaTef? LerPorChave(SqliteConnection c, SqliteTransaction? tx, string idempotencyKey)
        => Sql.Consultar(c, tx, "select * from tentativa_tef where idempotency_key = $chave", Mapear, ("$chave", idempotencyKey))
            .SingleOrDefault();

    /// <summary>
    /// Like LerPorChave, this returns the bare mapped row with no refused decision attached.
    /// </summary>
    public static TentativaTef? LerPorDispositivo(SqliteConnection c, SqliteTransaction? tx, string deviceOperationId)
        => Sql.Consultar(c, tx, "select * from tentativa_tef where device_operation_id = $dev", Mapear, ("$dev", deviceOperationId))
            .SingleOrDefault();

    /// <summary>
    /// UNKNOWN counts as open only while no cloud code is set. Once VoltarAConferir has stored one,
    /// the terminal is free for a new attempt. SingleOrDefault throws if more than one open attempt
    /// exists for the terminal.
    /// </summary>
    public static TentativaTef? EmAbertoNoCaixa(SqliteConnection c, SqliteTransaction? tx, string terminalId)
        => Sql.Consultar(c, tx,
                """
                select * from tentativa_tef
                 where terminal_id = $terminal
                   and (estado in ('CREATED', 'STARTED', 'AWAITING_CUSTOMER', 'AUTHORIZED_PENDING_COMMIT', 'CONFIRMING')
                        or (estado = 'UNKNOWN' and conferir_pela_nuvem is null))
                """,
                Mapear, ("$terminal", terminalId))
            .SingleOrDefault();

    // Em qualquer estado nao fechado como sem-efeito: nao importa se a Nuvem ja o
    // confirmou, porque titulo nao pode ser baixado duas vezes.
    public static TentativaTef? CancelamentoValido(SqliteConnection c, SqliteTransaction? tx, string pagamentoId)
        => Sql.Consultar(c, tx,
                """
                select * from tentativa_tef
                 where tipo = 'CANCELLATION' and pagamento_id = $pagamento
                   and estado not in ('REFUSED', 'DENIED', 'CANCELLED', 'FAILED_NO_EFFECT', 'ABANDONED')
                """,
                Mapear, ("$pagamento", pagamentoId))
            .SingleOrDefault();

    /// <summary>
    /// Interpolates the state texts as quoted literals into the IN list. Results come oldest first.
    /// </summary>
    public static List<TentativaTef> ListarPorEstado(SqliteConnection c, SqliteTransaction? tx, params EstadoDaTentativa[] estados)
    {
        // For example, Unknown and Started give a list like 'UNKNOWN', 'STARTED', using whatever
        // texts Vocabulario.Texto returns.
        var lista = string.Join(", ", estados.Select(e => $"'{Vocabulario.Texto(e)}'"));
        return Sql.Consultar(c, tx, $"select * from tentativa_tef where estado in ({lista}) order by criada_em_utc", Mapear)
            .Select(t => ComDecisaoRecusada(c, tx, t)).ToList();
    }

    /// <summary>
    /// Runs outside any transaction. Results come newest first; operation_id breaks ties between
    /// attempts created at the same instant, and limite caps the count.
    /// </summary>
    public static List<TentativaTef> ListarDoCaixa(SqliteConnection c, string terminalId, int limite)
        => Sql.Consultar(c, null,
            "select * from tentativa_tef where terminal_id = $terminal order by criada_em_utc desc, operation_id desc limit $limite",
            Mapear, ("$terminal", terminalId), ("$limite", limite))
            .Select(t => ComDecisaoRecusada(c, null, t)).ToList();

    /// <summary>
    /// The latest decision of the manager that the cloud refused for this attempt (Sincronizador
    /// TirarDecisaoRecusada writes them), or none.
    /// </summary>
    private static TentativaTef ComDecisaoRecusada(SqliteConnection c, SqliteTransaction? tx, TentativaTef t) => t with
    {
        DecisaoRecusada = Sql.Consultar(c, tx,
            "select autorizacao_id, recusa_codigo, recusa_mensagem, recusada_em_utc from decisao_recusada where operation_id = $op order by id desc limit 1",
            l => new DecisaoRecusada(l.GetString(0), new CodigoEMensagem(l.GetString(1), l.GetString(2)), Tempo.LerUtc(l.GetString(3))),
            ("$op", t.OperationId)).SingleOrDefault(),
    };

    /// <summary>
    /// Returns the sync commands queued for this attempt in local sequence order, with their states
    /// decoded through VocabularioDaSincronizacao.
    /// </summary>
    public static List<(long Sequencia, string Tipo, EstadoDoComando Estado)> Comandos(
        SqliteConnection c, SqliteTransaction? tx, string operationId)
        => Sql.Consultar(c, tx,
            "select local_sequence, operation_type, estado from comando_sync where operation_id = $op order by local_sequence",
            l => (l.GetInt64(0), l.GetString(1), VocabularioDaSincronizacao.Estado(l.GetString(2))),
            ("$op", operationId));

    /// <summary>
    /// Nullable columns are read through Sql.Texto and Sql.Inteiro. A missing refusal or failure
    /// message falls back to its code. Original is built only when both original_nsu and valor are
    /// present, because the cancellation's original amount shares the valor column. A printer with
    /// no stored width defaults to 80 mm. AckAoAgente is true whenever an acknowledgement time
    /// exists.
    /// </summary>
    private static TentativaTef Mapear(SqliteDataReader l) => new()
    {
        OperationId = l.GetString(l.GetOrdinal("operation_id")),
        Tipo = Vocabulario.Tipo(l.GetString(l.GetOrdinal("tipo"))),
        PagamentoId = l.GetString(l.GetOrdinal("pagamento_id")),
        TerminalId = l.GetString(l.GetOrdinal("terminal_id")),
        VendaId = Sql.Texto(l, "venda_id"),
        DeviceOperationId = l.GetString(l.GetOrdinal("device_operation_id")),
        Provedor = l.GetString(l.GetOrdinal("provedor")),
        Valor = Sql.Texto(l, "valor") is { } vv ? Dinheiro.Ler(vv) : null,
        Forma = Sql.Texto(l, "forma") is { } f ? Vocabulario.Forma(f) : null,
        Parcelas = Sql.Inteiro(l, "parcelas") is { } p ? (int)p : null,
        Financiamento = Sql.Texto(l, "financiamento") is { } fi ? Vocabulario.Financiamento(fi) : null,
        Estado = Vocabulario.Estado(l.GetString(l.GetOrdinal("estado"))),
        Motivo = Sql.Texto(l, "motivo"),
        Recusa = Sql.Texto(l, "recusa_codigo") is { } rc
            ? new CodigoEMensagem(rc, Sql.Texto(l, "recusa_mensagem") ?? rc)
            : null,
        Falha = Sql.Texto(l, "falha_codigo") is { } fc
            ? new CodigoEMensagem(fc, Sql.Texto(l, "falha_mensagem") ?? fc)
            : null,
        Registro = Sql.Texto(l, "registro") is { } r
            ? RegistroTef.DeJson(System.Text.Json.Nodes.JsonNode.Parse(r)!.AsObject())
            : null,
        EvidenciaDoAgente = Sql.Texto(l, "evidencia_do_agente") is { } ev
            ? EvidenciaDoAgente.DeJson(System.Text.Json.Nodes.JsonNode.Parse(ev)!.AsObject())
            : null,
        Original = Sql.Texto(l, "original_nsu") is { } nsu && Sql.Texto(l, "valor") is { } vo
            ? new OriginalDoCancelamento(nsu, Dinheiro.Ler(vo), Sql.Texto(l, "original_data_hora"))
            : null,
        Impressora = Sql.Texto(l, "impressora") is { } i
            ? new ImpressoraDoCaixa(i, (int)(Sql.Inteiro(l, "largura_do_papel_mm") ?? 80))
            : null,
        TrabalhoDaViaDoCliente = Sql.Texto(l, "via_do_cliente_trabalho"),
        AckAoAgente = Sql.Texto(l, "ack_ao_agente_em_utc") is not null,
        ConferirPelaNuvem = Sql.Texto(l, "conferir_pela_nuvem"),
        CriadaEm = Tempo.LerUtc(l.GetString(l.GetOrdinal("criada_em_utc"))),
        AtualizadaEm = Tempo.LerUtc(l.GetString(l.GetOrdinal("atualizada_em_utc"))),
        PayloadHash = l.GetString(l.GetOrdinal("payload_hash")),
        ResultadoHash = Sql.Texto(l, "resultado_hash"),
        ViaEntregue = Sql.Texto(l, "via_do_cliente") == "ENTREGUE",
    };
}
