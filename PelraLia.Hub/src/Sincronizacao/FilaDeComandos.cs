using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using PelraLia.Hub.Comum;
using static PelraLia.Hub.Journal.Sql;

namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// A unica entrada por onde um comando entra na fila. O envelope leva o <b>payload</b>, o <b>payloadHash</b>
/// e a <b>idempotencyKey</b> ja calculados, e dali ele so sai como esta.
/// </summary>
internal static class FilaDeComandos
{
    /// <summary>
    /// For example "tef.iniciar" with operation "abc" gives "tef.iniciar:abc"; the same operation
    /// always yields the same key on retry.
    /// </summary>
    public static string ChaveDe(string tipo, string operationId) => $"{tipo}:{operationId}";

    /// <returns>O sequence local, que e por onde a devolucao se liga: <c>result.localSequence</c> carrega ele.</returns>
    public static long Enfileirar(SqliteConnection c, SqliteTransaction? tx, IdentidadeDoHub identidade,
        string terminalId, string operationId, string tipo, JsonObject payload, MarcaDeTempo marca)
    {
        // The counter is bumped and read in one statement, so two enqueues in the same transaction
        // never share a sequence.
        var sequencia = Convert.ToInt64(Escalar(c, tx,
            "update contador set valor = valor + 1 where nome = 'local_sequence' returning valor"),
            CultureInfo.InvariantCulture);

        // The hash is taken from the payload before it goes into the envelope, so the cloud can
        // check it against the payload alone.
        var hash = TextoCanonico.Hash(payload);
        var chave = ChaveDe(tipo, operationId);

        var envelope = new JsonObject
        {
            ["tenantId"] = identidade.TenantId,
            ["storeId"] = identidade.LojaId,
            ["terminalId"] = terminalId,
            ["operationId"] = operationId,
            ["operationType"] = tipo,
            ["occurredAt"] = marca.Local,
            ["localSequence"] = sequencia,
            ["schemaVersion"] = Protocolo.VersaoDoSchema,
            ["payloadHash"] = hash,
            ["idempotencyKey"] = chave,
            // A nuvem valida este campo em todo envelope; sem ele todo comando seria recusado como
            // protocol_unsupported logo de cara.
            ["protocolVersion"] = Protocolo.Versao,
            // O que a tela de venda pediu e so sai como esta.
            ["payload"] = payload,
        };

        // The row starts as LOCAL_PENDING and stores the serialized envelope, so a resend uses
        // exactly these bytes.
        Executar(c, tx,
            @"insert into comando_sync
  (local_sequence, operation_id, operation_type, idempotency_key, payload_hash, envelope, estado, criado_em_utc)
values ($seq, $op, $tipo, $chave, $hash, $envelope, 'LOCAL_PENDING', $em)",
            ("$seq", sequencia), ("$op", operationId), ("$tipo", tipo), ("$chave", chave), ("$hash", hash),
            ("$envelope", TextoCanonico.De(envelope)), ("$em", marca.Utc));
        return sequencia;
    }
}
