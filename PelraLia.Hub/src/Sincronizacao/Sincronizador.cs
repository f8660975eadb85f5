using System.Data.Common;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using Microsoft.Data.Sqlite;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Relogio;
using PelraLia.Hub.Tef;

namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// Envia a fila de comandos à nuvem, um comando por vez e na ordem local. Falhar não é estado: o comando
/// permanece na fila, com a tentativa e o motivo visíveis.
/// </summary>
public sealed partial class Sincronizador : ISaidaParaANuvem
{
    private JournalDeNegocio _journal;
    private INuvemDoHub _nuvem;
    private ITokenDoHub _token;
    private VigiaDoRelogio _relogio;
    private readonly SemaphoreSlim _sinal;
    private readonly SemaphoreSlim _umEnvioPorVez;
    private volatile string? _parada;

    public Sincronizador(JournalDeNegocio journal, INuvemDoHub nuvem, ITokenDoHub token, VigiaDoRelogio relogio)
    {
        _journal = journal; _nuvem = nuvem; _token = token; _relogio = relogio;
        _sinal = new SemaphoreSlim(0);
        _umEnvioPorVez = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Avisado quando a passada da fila obtém o desfecho de um comando de início (aplicado ou recusado
    /// pela nuvem), com o operation_id e o desfecho.
    /// </summary>
    public Func<string, DesfechoDoIniciar, Task>? AoReconhecerIniciar { get; set; }

    /// <summary>A razão fatal desta conexão, ou <c>null</c> se o envio segue.</summary>
    public string? Parada => _parada;

    /// <summary>Diz quantos comandos saíram da fila na última passada.</summary>
    internal event Action<int>? PassadaConcluida;

    /// <summary>
    /// Retoma o envio depois de uma parada fatal: limpa a razão e desperta o envio.
    /// </summary>
    public void Retomar()
    {
        // Clearing the reason alone is enough to resume: ProcessarFila checks _parada at the top
        // of each loop.
        _parada = null;
        Despertar();
    }

    /// <summary>
    /// A câmara avisa que escreveu um comando na fila. Sem o aviso o envio ficaria parado até o próximo
    /// vencimento.
    /// </summary>
    public void Despertar() => _sinal.Release();

    /// <summary>
    /// Envia já um comando de início, sem esperar a passada, e devolve o seu desfecho.
    /// </summary>
    public async Task<DesfechoDoIniciar> EnviarIniciar(long localSequence, CancellationToken ct)
    {
        await _umEnvioPorVez.WaitAsync(ct);
        try
        {
            // Enviar gives no outcome when the sequence is not in the queue, and that case is
            // reported as not_sent.
            return (await Enviar(localSequence, sincrono: true, ct)).Desfecho ?? DesfechoDoIniciar.SemResposta("not_sent", "o comando nao estava na fila");
        }
        finally { _umEnvioPorVez.Release(); }
    }

    /// <summary>
    /// O envio dos comandos vencidos, um por um e sem paralelismo: a ordem local é a ordem de envio.
    /// Devolve quantos comandos saíram da fila.
    /// </summary>
    public async Task<int> ProcessarFila(CancellationToken ct = default)
    {
        // Sequences already handled in this pass are skipped when the queue is reread, so a
        // command put back to RETRYING with an immediate retry is not sent twice in one pass. The
        // count returned is the number of sequences taken, not the number acknowledged.
        var jaSairam = new HashSet<long>();

        while (_parada is null && !ct.IsCancellationRequested)
        {
            // The queue is reread after each batch, because sending can unblock the next command
            // of the same operation.
            var vencidos = (await _journal.Ler(c => Vencidos(c, _journal.Relogio.GetUtcNow())))
                .Where(s => !jaSairam.Contains(s)).ToList();
            if (vencidos.Count == 0)
            {
                break;
            }
            foreach (var seq in vencidos)
            {
                // A fatal stop set by an earlier send ends the batch at once; the rest stay in the
                // queue.
                if (_parada is not null)
                {
                    break;
                }
                jaSairam.Add(seq);

                // The same lock as EnviarIniciar, so an immediate start never interleaves with a
                // send from the pass.
                await _umEnvioPorVez.WaitAsync(ct);
                try
                {
                    var envio = await Enviar(seq, sincrono: false, ct);
                    // Only applied or dead results of a start command are reported; no-answer
                    // outcomes stay silent and are retried.
                    if (envio is { EraIniciar: true, Desfecho: not null, Efeito: EfeitoDaResposta.Ack or EfeitoDaResposta.Morto }
                        && AoReconhecerIniciar is not null)
                        await AoReconhecerIniciar(envio.OperationId, envio.Desfecho);
                }
                finally { _umEnvioPorVez.Release(); }
            }
        }
        return jaSairam.Count;
    }

    /// <summary>
    /// Roda até cancelado, acordando no aviso da câmara ou no próximo vencimento, nunca depois de 30 s.
    /// </summary>
    public async Task Rodar(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var saiu = 0;
                // A failing pass is swallowed, so the loop keeps running; cancellation is left to
                // propagate.
                try { saiu = await ProcessarFila(ct); }
                catch (Exception) when (!ct.IsCancellationRequested) { }
                PassadaConcluida?.Invoke(saiu);

                // Wakes on Despertar or when the wait runs out, whichever comes first. Each
                // Release adds one count, so several notices give the same number of extra passes.
                await _sinal.WaitAsync(await ProximaEspera(), ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>
    /// Devolve à retentativa imediata o que ficou no ar quando o processo caiu, e os comandos de início
    /// ainda pendentes.
    /// </summary>
    public Task<int> DevolverAFilaOQueEstavaNoAr()
        => _journal.Escrever((c, tx) => Sql.Executar(c, tx,
            @"update comando_sync
   set estado = 'RETRYING', proxima_tentativa_utc = $agora
 where estado in ('SENDING', 'RETRYING')
    or (estado = 'LOCAL_PENDING' and operation_type in ('tef.iniciar', 'tef.cancelamento.iniciar'))",
            ("$agora", Tempo.Utc(_journal.Relogio.GetUtcNow()))));

    private Task<bool> TirarDecisaoRecusada(long seq, string op, string envelope, string codigo, string mensagem)
        => _journal.Escrever((c, tx) =>
    {
        // The insert copies the decision row, so a count other than 1 means no decision exists for
        // the operation. Nothing is deleted then, and the caller gets false.
        if (Sql.Executar(c, tx,
            @"insert into decisao_recusada
  (operation_id, decisao, motivo, nsu_adotado, autorizacao_adotada, autorizacao_id, idempotency_key, payload_hash,
   decidida_em_utc, envelope, recusa_codigo, recusa_mensagem, recusada_em_utc)
select operation_id, decisao, motivo, nsu_adotado, autorizacao_adotada, autorizacao_id, idempotency_key, payload_hash,
       decidida_em_utc, $envelope, $codigo, $mensagem, $em
  from decisao_do_gerente
 where operation_id = $op",
            ("$envelope", envelope), ("$codigo", codigo), ("$mensagem", TextoLimitado.Cortar(mensagem, 500)), ("$em", Tempo.Utc(_journal.Relogio.GetUtcNow())), ("$op", op)) != 1)
        {
            return false; // a decisão já não existe: nada a recusar
        }
        // The decision, its command and the return to review all run in one transaction, so a
        // partial refusal is never left behind.
        Sql.Executar(c, tx, "delete from decisao_do_gerente where operation_id = $op", ("$op", op));
        Sql.Executar(c, tx, "delete from comando_sync where local_sequence = $s", ("$s", seq));
        VoltarAConferir(c, tx, op, codigo,
            codigo == "adoption_incomplete"
                ? $"o PelraLia recusou a adocao sem o cartao do comprovante ({codigo}): {TextoLimitado.Cortar(mensagem, 200)}. O TEF continua a conferir: o gerente decide de novo, com o cartao certo"
                : $"o PelraLia recusou a autorizacao do gerente ({codigo}): {TextoLimitado.Cortar(mensagem, 200)}. O TEF continua a conferir: o gerente decide de novo, com outra autorizacao");
        return true;
    });

    /// <summary>
    /// Devolve a tentativa TEF da operação à conferência do gerente, quando o estado dela o permite e a
    /// identidade do hub existe.
    /// </summary>
    private void VoltarAConferir(SqliteConnection c, SqliteTransaction tx, string op, string? codigo, string motivo)
    {
        var t = RepositorioTef.Ler(c, tx, op);
        // Only an attempt that is already closed, and that may move to Unknown, goes back to the
        // manager.
        if (t is null || TentativaTef.EstadoAberto(t.Estado) || !RepositorioTef.Permitida(t.Estado, EstadoDaTentativa.Unknown))
        {
            return;
        }
        var identidade = RepositorioDaIdentidade.Ler(c, tx);
        // The timestamp needs the store's time zone, so without the hub identity the attempt stays
        // as it is.
        if (identidade is null)
        {
            return;
        }
        RepositorioTef.VoltarAConferir(c, tx, op, t.Estado,
            codigo,
            motivo, MarcaDeTempo.Agora(_journal.Relogio, identidade.FusoDaLoja, _relogio.Desvio));
    }

    /// <summary>
    /// O desfecho que o envelope gravado levou à nuvem (<c>payload.outcome</c>), ou <c>null</c>.
    /// </summary>
    private static string? DesfechoLevado(string envelope)
    {
        try
        {
            return JsonNode.Parse(envelope)?["payload"]?["outcome"] is JsonValue v && v.TryGetValue<string>(out var outcome) ? outcome : null;
        }
        catch (JsonException)
        {
            return null; // envelope ilegível
        }
    }

    /// <summary>
    /// Aplica ao comando o efeito de uma falha no envio: morto, parada da conexão, renovação do token ou
    /// nova tentativa com espera crescente.
    /// </summary>
    private async Task<Envio> Aplicar(long seq, string op, int tentativas, string codigo, string mensagem, EfeitoDaResposta efeito, bool ehIniciar, string? erroAnterior)
    {
        var agora = _journal.Relogio.GetUtcNow();
        switch (efeito)
        {
            case EfeitoDaResposta.Morto:
                // Poison pill: morto só este comando; a fila segue.
                await Voltar(seq, EstadoDoComando.Dead, null, codigo, mensagem);
                return new Envio(op, ehIniciar, efeito, ehIniciar ? DesfechoDoIniciar.Recusado(codigo, mensagem) : null);
            case EfeitoDaResposta.Parar:
                // Fatal da conexão: para aqui, com o comando na fila e a razão visível.
                _parada = codigo;
                if (codigo == "hub_revoked")
                {
                    // coalesce keeps the first revocation time when the revocation comes back more
                    // than once.
                    await GravarRevogacao(agora);
                }
                // The command goes back to LOCAL_PENDING with no retry time; a start command in
                // that state is skipped by Vencidos until tentativas > 0.
                await Voltar(seq, EstadoDoComando.LocalPending, null, codigo, mensagem);
                break;
            case EfeitoDaResposta.RenovarToken:
                // O token pode ter vencido na própria viagem: a primeira falha tenta de novo já.
                _token.Invalidar();
                // The first token failure retries now, since the token may only have expired in
                // transit. A second failure in a row with the same code backs off like any other
                // error.
                var mesmaFalha = erroAnterior == codigo;
                await Voltar(seq, EstadoDoComando.Retrying, mesmaFalha ? agora + EsperaCrescente.Depois(tentativas) : agora, codigo, mensagem);
                break;
            default:
                await Voltar(seq, EstadoDoComando.Retrying, agora + EsperaCrescente.Depois(tentativas), codigo, mensagem);
                break;
        }
        // Every case except Morto ends here; a start command then reports no answer, not a
        // refusal.
        return new Envio(op, ehIniciar, efeito, ehIniciar ? DesfechoDoIniciar.SemResposta(codigo, mensagem) : null);
    }

    private Task<int> Voltar(long seq, EstadoDoComando estado, DateTimeOffset? proxima, string codigo, string mensagem)
        => _journal.Escrever((c, tx) => Sql.Executar(c, tx,
            @"update comando_sync
   set estado = $estado, proxima_tentativa_utc = $proxima, ultimo_erro_codigo = $codigo, ultimo_erro = $mensagem
 where local_sequence = $s",
            ("$estado", estado.Texto()),
            ("$proxima", proxima is { } p ? Tempo.Utc(p) : null),
            ("$codigo", codigo),
            ("$mensagem", TextoLimitado.Cortar(mensagem, 500)),
            ("$s", seq)));

    private Task<int> GravarRevogacao(DateTimeOffset agora)
        => _journal.Escrever((c, tx) => Sql.Executar(c, tx,
            "update identidade_do_hub set revogado_em_utc = coalesce(revogado_em_utc, $em) where id = 1",
            ("$em", Tempo.Utc(agora))));

    /// <summary>
    /// Lê o ack da nuvem: vale só se confere com o envelope enviado (idempotencyKey e payloadHash), tem
    /// status applied ou replayed, dados e hora do servidor; senão <c>null</c>.
    /// </summary>
    private static Ack? LerAck(JsonObject corpo, string envelope)
    {
        try
        {
            var enviado = JsonNode.Parse(envelope)!;
            var status = (string?)corpo["status"];
            // The ack counts only when it matches the envelope that was sent. An answer meant for
            // another command or another payload is treated as having no ack.
            if ((string?)corpo["idempotencyKey"] == (string?)enviado["idempotencyKey"]
                && (string?)corpo["payloadHash"] == (string?)enviado["payloadHash"]
                && (status is "applied" or "replayed")
                && corpo["data"] is JsonObject data
                && (string?)corpo["serverTime"] is { } hora)
            {
                // A missing or malformed time throws FormatException, which is caught below and
                // gives null.
                return new Ack(status, data, DateTimeOffset.Parse(hora, CultureInfo.InvariantCulture));
            }
            return null;
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// O desfecho já gravado de um comando de início encerrado, ou <c>null</c> se ainda não há resposta.
    /// </summary>
    public Task<DesfechoDoIniciar?> DesfechoGravadoDoIniciar(string operationId)
        => _journal.Ler<DesfechoDoIniciar?>(c =>
        {
            var (tipo, estado, resposta, erro) = Sql.Consultar(c, null,
                @"select operation_type, estado, resposta, ultimo_erro_codigo
  from comando_sync
 where operation_id = $op and operation_type in ('tef.iniciar', 'tef.cancelamento.iniciar')",
                l => (l.GetString(0), l.GetString(1), Sql.Texto(l, "resposta"), Sql.Texto(l, "ultimo_erro_codigo")),
                ("$op", operationId)).SingleOrDefault();
            if (tipo is null || estado is not ("ACKNOWLEDGED" or "CONFLICT_REVIEW" or "DEAD"))
            {
                return null;
            }
            var desfecho = DesfechoGravado(tipo, estado, resposta, erro);
            // A command that is closed but gives no readable outcome counts as having no answer
            // yet.
            return desfecho.Tipo != TipoDeDesfechoDoIniciar.SemResposta ? desfecho : null;
        });

    private static DesfechoDoIniciar DesfechoGravado(string tipo, string estado, string? resposta, string? erro)
    {
        switch (estado)
        {
            // An unreadable stored response falls to the default and is reported as no answer, not
            // as a refusal.
            case "ACKNOWLEDGED" or "CONFLICT_REVIEW" when resposta is not null
                && (JsonNode.Parse(resposta)?["data"]) is JsonObject data
                && DesfechoDoIniciar.TentarLer(tipo, data) is { } lido:
                return lido;
            case "DEAD":
                return DesfechoDoIniciar.Recusado(erro ?? "dead", "o comando foi recusado pela nuvem");
            default:
                return DesfechoDoIniciar.SemResposta(erro ?? "cloud_unreachable", "o registro na nuvem ainda nao teve resposta");
        }
    }

    /// <summary>
    /// A pendência da resposta: UNKNOWN_RESULT ou REGULARIZATION; <c>"NONE"</c> para um null explícito;
    /// <c>null</c> quando o campo falta ou não é reconhecido.
    /// </summary>
    private static string? LerPendencia(JsonObject data)
    {
        try
        {
            return data["pendency"] switch
            {
                JsonObject p => p["kind"]?.GetValue<string>() is "UNKNOWN_RESULT" or "REGULARIZATION"
                    ? p["kind"]!.GetValue<string>() : null,
                null when data.ContainsKey("pendency") => "NONE",
                _ => null,
            };
        }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// O texto de um campo do corpo da resposta, ou <c>null</c>.
    /// </summary>
    private static string? TextoDoCorpo(JsonObject? corpo, string campo)
        => corpo?[campo] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Os comandos vencidos, um por operação: só o mais antigo ainda aberto de cada operação pode sair, e
    /// só se estiver pendente (um início só na retentativa) ou com a retentativa vencida.
    /// </summary>
    private static List<long> Vencidos(SqliteConnection c, DateTimeOffset agora)
    {
        var comandos = Sql.Consultar(c, null,
            @"select local_sequence, operation_id, operation_type, estado, proxima_tentativa_utc, tentativas
  from comando_sync
 where estado in ('LOCAL_PENDING', 'SENDING', 'RETRYING', 'DEAD')
 order by local_sequence",
            l => (seq: l.GetInt64(0), op: l.GetString(1), tipo: l.GetString(2), estado: l.GetString(3),
                  proxima: Sql.Texto(l, "proxima_tentativa_utc"), tentativas: l.GetInt64(5)));
        var limite = Tempo.Utc(agora);
        // Only the oldest open command of each operation may leave, so a later command never
        // overtakes an earlier one of the same operation. A DEAD head stays in the grouping and
        // keeps its operation blocked, since it matches no case below.
        return comandos
            .GroupBy(x => x.op)
            .Select(g => g.First())
            .Where(x => x.estado switch
            {
                "LOCAL_PENDING" => !TiposDeComando.EhIniciar(x.tipo) || x.tentativas > 0,
                "RETRYING" => x.proxima is null || string.CompareOrdinal(x.proxima, limite) <= 0,
                _ => false,
            })
            .Select(x => x.seq)
            .OrderBy(s => s)
            .ToList();
    }

    /// <summary>
    /// Quanto esperar até a próxima retentativa vencer, nunca mais que 30 s.
    /// </summary>
    private async Task<TimeSpan> ProximaEspera()
    {
        var limite = await _journal.Ler(c => (string?)Sql.Escalar(c, null, "select min(proxima_tentativa_utc) from comando_sync where estado = 'RETRYING'"));
        // The ceiling lets commands whose retry time falls after this read still be picked up
        // within 30 s.
        var teto = TimeSpan.FromSeconds(30);
        if (limite is null)
        {
            return teto;
        }
        var falta = Tempo.LerUtc(limite) - _journal.Relogio.GetUtcNow();
        // A retry that is already overdue still waits 50 ms, so the loop never spins with a zero
        // wait.
        return falta <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(50)
            : falta < teto ? falta : teto;
    }

    /// <summary>
    /// O resultado de um envio: o comando, se era de início, o efeito da resposta e o desfecho do início.
    /// </summary>
    private sealed record Envio(
        string OperationId,
        bool EraIniciar,
        EfeitoDaResposta Efeito,
        DesfechoDoIniciar? Desfecho);

    private sealed record Ack(string Status, JsonObject Data, DateTimeOffset HoraDoServidor);
}
