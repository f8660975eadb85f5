using Microsoft.Data.Sqlite;
using PelraLia.Hub.Comum;

namespace PelraLia.Hub.Journal;

/// <summary>
/// A retenção do journal (ADR-005 §4.9): a tentativa encerrada cujos comandos
/// tiveram todos ACK há mais de trinta dias sai. As transições, os comandos e as decisões
/// do gerente dela saem junto, que essas tabelas têm chave estrangeira para a tentativa.
/// </summary>
internal static class Retencao
{
    private const string Finais = "('REFUSED', 'CONFIRMED', 'DENIED', 'CANCELLED', 'FAILED_NO_EFFECT', 'REVERSED', 'ABANDONED')";

    /// <summary>O prazo: o que precisar consultar depois disso, consulta no servidor.</summary>
    public static readonly TimeSpan Prazo = TimeSpan.FromDays(30);

    /// <summary>
    /// Quem sai: em estado encerrado, com ao menos um comando e todos os comandos com ACK há
    /// mais de <see cref="Prazo"/>. O que ainda está na fila, sem ACK, não sai.
    /// </summary>
    public static int Aplicar(SqliteConnection c, SqliteTransaction tx, DateTimeOffset agora)
    {
        // Acks newer than this cutoff keep an attempt in the journal. For example, if agora is day
        // 31, the cutoff is day 1, and an ack on day 2 keeps the attempt.
        var limite = Tempo.Utc(agora - Prazo);
        // Selects attempts in a final state that have at least one command and no command that is
        // unacked or acked after the cutoff. Attempts with no commands at all are never selected.
        var mortas = Sql.Consultar<string>(c, tx, @"select t.operation_id
  from tentativa_tef t
 where t.estado in ('REFUSED', 'CONFIRMED', 'DENIED', 'CANCELLED', 'FAILED_NO_EFFECT', 'REVERSED', 'ABANDONED')
   and exists (select 1 from comando_sync s where s.operation_id = t.operation_id)
   and not exists (
         select 1 from comando_sync s
          where s.operation_id = t.operation_id
            and (s.ack_em_utc is null or s.ack_em_utc > $limite))",
            l => l.GetString(0),
            ("$limite", limite)).ToHashSet(StringComparer.Ordinal);
        // Nothing qualifies, so the cancellation scan and the deletes are skipped.
        if (mortas.Count == 0) return 0;

        // O pagamento cujo cancelamento continua no journal continua também.
        foreach (var (id, pagamento) in Sql.Consultar(c, tx,
            "select operation_id, pagamento_id from tentativa_tef where tipo = 'CANCELLATION'",
            l => (id: l.GetString(0), pagamento: l.GetString(1))))
        {
            // A cancellation that stays keeps its payment. Because a sale's pagamento_id equals
            // its operation_id, removing it from the set keeps that sale. For example, an old sale
            // with a recent cancellation both remain.
            if (!mortas.Contains(id)) mortas.Remove(pagamento);
        }

        // Counts only the attempts actually deleted, not the rows removed from child tables.
        var saiu = 0;
        // Every step runs inside the caller's transaction, so a failure partway leaves the
        // rollback to the caller.
        foreach (var operacao in mortas)
        {
            // Child rows go first because these tables reference tentativa_tef. Deleting the
            // attempt before them would break the foreign keys.
            Sql.Executar(c, tx, "delete from transicao_tef where operation_id = $id", ("$id", operacao));
            Sql.Executar(c, tx, "delete from comando_sync where operation_id = $id", ("$id", operacao));
            Sql.Executar(c, tx, "delete from decisao_do_gerente where operation_id = $id", ("$id", operacao));
            Sql.Executar(c, tx, "delete from decisao_recusada where operation_id = $id", ("$id", operacao));
            // The attempt row is deleted last, once nothing references it.
            saiu += Sql.Executar(c, tx, "delete from tentativa_tef where operation_id = $id", ("$id", operacao));
        }
        // Zero here is possible even when candidates existed, if all of them were held back by
        // cancellations.
        return saiu;
    }
}
