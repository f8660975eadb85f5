using System.Globalization;
using System.Text.Json.Nodes;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;

namespace PelraLia.Hub.Sincronizacao;

public sealed partial class Sincronizador
{
    /// <summary>
    /// Envia um comando da fila com o token do Hub e grava o que a nuvem disse: o ACK, o ACK que volta à conferência,
    /// ou a falha com o seu efeito. Um comando que já não está na fila não sai, e o desfecho volta <c>null</c>.
    /// </summary>
    private async Task<Envio> Enviar(long seq, bool sincrono, CancellationToken ct)
    {
        // The command is read and marked SENDING in one write, so every try that leaves is
        // counted; Vencidos reads that count to let a start go on its retry.
        var (comando, tentativas) = await _journal.Escrever((c, tx) =>
        {
            var lido = Sql.Consultar(c, tx,
                @"select operation_id, operation_type, envelope, ultimo_erro_codigo
  from comando_sync
 where local_sequence = $s and estado in ('LOCAL_PENDING', 'RETRYING')",
                l => (Op: l.GetString(0), Tipo: l.GetString(1), Envelope: l.GetString(2), Erro: Sql.Texto(l, "ultimo_erro_codigo")),
                ("$s", seq)).SingleOrDefault();
            if (lido.Op is null)
            {
                return (lido, 0);
            }
            var vezes = Convert.ToInt32(Sql.Escalar(c, tx,
                "update comando_sync set estado = 'SENDING', tentativas = tentativas + 1 where local_sequence = $s returning tentativas",
                ("$s", seq)), CultureInfo.InvariantCulture);
            return (lido, vezes);
        });
        if (comando.Op is null)
        {
            return new Envio(string.Empty, false, EfeitoDaResposta.Repetir, null);
        }
        var (op, tipo, envelope, erroAnterior) = comando;
        var ehIniciar = TiposDeComando.EhIniciar(tipo);

        string codigo, mensagem;
        EfeitoDaResposta efeito;
        try
        {
            var token = await _token.Obter(ct);
            var enviadoEm = _journal.Relogio.GetUtcNow();
            var resposta = await _nuvem.EnviarComando(envelope, token, ct);
            var recebidoEm = _journal.Relogio.GetUtcNow();

            var ack = resposta is { Status: >= 200 and < 300, Corpo: { } corpo } ? LerAck(corpo, envelope) : null;
            // Every answer with a time measures the clock; the ack's own serverTime is finer than
            // the Date header.
            if ((ack?.HoraDoServidor ?? resposta.HoraDoServidor) is { } hora)
            {
                _relogio.Registrar(hora, enviadoEm, recebidoEm);
            }
            if (ack is not null)
            {
                return await Reconhecer(seq, op, tipo, envelope, resposta.Corpo!, ack, recebidoEm);
            }

            // The HTTP status tells whether the envelope was read at all: no answer and a 5xx never
            // kill a command, and a 401 always asks for a new token.
            var status = resposta.Status;
            codigo = status is null ? "cloud_unreachable"
                : TextoDoCorpo(resposta.Corpo, "code") ?? (status == 401 ? "hub_token_invalid" : status < 300 ? "ack_invalid" : $"http_{status}");
            mensagem = resposta.Falha ?? TextoDoCorpo(resposta.Corpo, "message") ?? $"a nuvem respondeu HTTP {status}";
            efeito = status switch
            {
                null or >= 500 => EfeitoDaResposta.Repetir,
                401 => EfeitoDaResposta.RenovarToken,
                _ => CodigosDaRota.Efeito(codigo),
            };
        }
        catch (TokenIndisponivel e)
        {
            // No token, no send: the code says why (hub_revoked stops, a bad token renews); the cloud
            // never saw the command, so any other refusal only retries it.
            var doToken = CodigosDaRota.Efeito(e.Codigo);
            (codigo, mensagem, efeito) = (e.Codigo, e.Message,
                doToken is EfeitoDaResposta.Parar or EfeitoDaResposta.RenovarToken ? doToken : EfeitoDaResposta.Repetir);
        }

        // A refused manager decision leaves the queue with its command, and the attempt goes back
        // to the manager, who decides again under the same key.
        if (efeito == EfeitoDaResposta.Morto && tipo == TiposDeComando.TefPendenciaResolver
            && codigo is "manager_authorization_invalid" or "adoption_incomplete"
            && await TirarDecisaoRecusada(seq, op, envelope, codigo, mensagem))
        {
            return new Envio(op, false, efeito, null);
        }

        var envio = await Aplicar(seq, op, tentativas, codigo, mensagem, efeito, ehIniciar, erroAnterior);
        // Someone waits at the till for a synchronous send, so the first token failure is retried
        // here with a new token rather than on the next pass; a second one in a row waits.
        if (sincrono && efeito == EfeitoDaResposta.RenovarToken && erroAnterior != codigo)
        {
            return await Enviar(seq, sincrono, ct);
        }
        return envio;
    }

    /// <summary>
    /// Grava o ACK: ACKNOWLEDGED, ou CONFLICT_REVIEW quando a nuvem guardou uma pendência para o desfecho que o Hub
    /// levou — e então a tentativa volta à conferência do gerente, na mesma escrita.
    /// </summary>
    private async Task<Envio> Reconhecer(long seq, string op, string tipo, string envelope, JsonObject corpo, Ack ack, DateTimeOffset recebidoEm)
    {
        var levado = DesfechoLevado(envelope);
        var pendencia = LerPendencia(ack.Data);
        // Only a conclusion carries an outcome. A pendency kept for an outcome the hub did tell is
        // a conflict; UNKNOWN told and UNKNOWN_RESULT kept agree.
        var conflito = levado is not null
            && (pendencia is "REGULARIZATION" || (pendencia is "UNKNOWN_RESULT" && levado != "UNKNOWN"));
        var guardada = (JsonObject)corpo.DeepClone();
        guardada.Remove("serverTime");

        await _journal.Escrever((c, tx) =>
        {
            Sql.Executar(c, tx,
                @"update comando_sync
   set estado = $estado, proxima_tentativa_utc = null, resposta = $resposta, status_do_ack = $status, ack_em_utc = $em
 where local_sequence = $s",
                ("$estado", VocabularioDaSincronizacao.Texto(conflito ? EstadoDoComando.ConflictReview : EstadoDoComando.Acknowledged)),
                ("$resposta", guardada.ToJsonString()),
                ("$status", ack.Status),
                ("$em", Tempo.Utc(recebidoEm)),
                ("$s", seq));
            if (conflito)
            {
                VoltarAConferir(c, tx, op, pendencia,
                    $"o PelraLia guardou este TEF com a pendencia {pendencia}, e o hub tinha levado {levado}: o gerente confere no portal da Elgin");
            }
            return true;
        });

        // A start reads its outcome from the data; data out of the contract is kept, and counts as
        // no answer.
        var ehIniciar = TiposDeComando.EhIniciar(tipo);
        var desfecho = ehIniciar
            ? DesfechoDoIniciar.TentarLer(tipo, ack.Data) ?? DesfechoDoIniciar.SemResposta("ack_invalid", "a nuvem respondeu fora do contrato")
            : null;
        return new Envio(op, ehIniciar, EfeitoDaResposta.Ack, desfecho);
    }
}
