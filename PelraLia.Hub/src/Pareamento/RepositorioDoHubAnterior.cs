/*
 * Gathers what a Hub's journal holds before the Hub takes a new identity, and stores it in the
 * hub_anterior and registro_do_hub_anterior tables. Levantar does all its reads inside one
 * journal.Ler call. It takes the current HubId, the TEF attempts still open or with unacknowledged
 * sync commands, and whatever earlier Hubs already left in the journal. Gravar writes those
 * results plus the given HubAnterior in one journal.Escrever call. Ler and Levantar share LerTudo,
 * so stored predecessors and records are mapped back the same way they were written.
 */
using Microsoft.Data.Sqlite;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Sincronizacao;
using PelraLia.Hub.Tef;

namespace PelraLia.Hub.Pareamento;

/// <summary>
/// Guarda e lê o que ficou dos Hubs anteriores.
/// </summary>
public static class RepositorioDoHubAnterior
{
    /// <summary>
    /// Levanta, antes de o Hub trocar de identidade, o que ele já é: a sua e aquelas por
    /// onde passou.
    /// </summary>
    public static Task<LevantamentoDoHubAnterior> Levantar(JournalDeNegocio journal, string pasta) =>
        journal.Ler(c =>
        {
            // No identity row is allowed here, and then the result carries a null HubId through
            // identidade?.HubId.
            var identidade = RepositorioDaIdentidade.Ler(c, null);

            /* As tentativas ainda em estado aberto, ou com algum comando que a nuvem ainda
               não reconheceu. */
            var estadosAbertos = string.Join(", ", Vocabulario.TodosOsEstados
                .Where(TentativaTef.EstadoAberto)
                .Select(e => "'" + Vocabulario.Texto(e) + "'"));

            // The open states are inlined as quoted text literals, not as parameters. Ordering by
            // criada_em_utc keeps the new records in the order the attempts were created.
            var ids = Sql.Consultar<string>(c, null,
                $"""
                select t.operation_id from tentativa_tef t
                 where t.estado in ({estadosAbertos})
                    or exists (select 1 from comando_sync s where s.operation_id = t.operation_id and s.ack_em_utc is null)
                 order by t.criada_em_utc
                """, l => l.GetString(0));

            var registros = new List<RegistroDoHubAnterior>();

            foreach (var operationId in ids)
            {
                // Each id comes from tentativa_tef, so the full attempt is reloaded here to reach
                // its amount, state and receipt data.
                var t = RepositorioTef.Ler(c, null, operationId);

                /* O primeiro comando da tentativa que ainda não foi reconhecido. */
                var comando = Sql.Consultar<(string? Tipo, EstadoDoComando Estado)>(c, null, """
                    select operation_type, estado from comando_sync
                     where operation_id = $op and ack_em_utc is null
                     order by local_sequence limit 1
                    """, l => (l.GetString(0), VocabularioDaSincronizacao.Estado(l.GetString(1))),
                    ("$op", operationId)).FirstOrDefault();

                // With no pending command, FirstOrDefault yields (null, default). EstadoDoComando
                // is therefore forced to null instead of keeping the enum's default value. NSU and
                // authorization come from the attempt's own record first, then from the agent's
                // evidence.
                registros.Add(new RegistroDoHubAnterior
                {
                    OperationId = t.OperationId,
                    Tipo = t.Tipo,
                    PagamentoId = t.PagamentoId,
                    Valor = t.Valor,
                    Estado = t.Estado,
                    Comando = comando.Tipo,
                    EstadoDoComando = comando.Tipo is null ? null : comando.Estado,
                    Nsu = t.Registro?.Nsu ?? t.EvidenciaDoAgente?.Registro?.Nsu,
                    Autorizacao = t.Registro?.CodigoDeAutorizacao ?? t.EvidenciaDoAgente?.Registro?.CodigoDeAutorizacao,
                    CriadaEm = t.CriadaEm,
                    Pasta = pasta,
                });
            }

            // This reads on the same connection, so records saved by earlier Hubs are part of the
            // same read call as the new ones.
            var (antecessoresDoJournal, registrosDoJournal) = LerTudo(c);

            // Stored records come before the fresh ones. If an operation_id appears in both,
            // Gravar's conflict rule keeps the stored one, because it is inserted first.
            return new LevantamentoDoHubAnterior(identidade?.HubId, antecessoresDoJournal, [.. registrosDoJournal, .. registros]);
        });

    /// <summary>Grava o Hub anterior e o que se levantou dele.</summary>
    public static Task Gravar(JournalDeNegocio journal, HubAnterior anterior, LevantamentoDoHubAnterior? levantamento) =>
        journal.Escrever((c, tx) =>
        {
            // The predecessors already known go in first, and the Hub being replaced is appended
            // last. Because a pasta that already has a row is skipped, a repeated call keeps the
            // first guardado_em_utc. JournalLido is stored as 1 or 0.
            foreach (var a in (levantamento?.Antecessores ?? []).Append(anterior))
                Sql.Executar(c, tx, """
                    insert into hub_anterior (pasta, hub_id, journal_lido, guardado_em_utc)
                    values ($pasta, $hub, $lido, $em)
                    on conflict (pasta) do nothing
                    """,
                    ("$pasta", a.Pasta), ("$hub", a.HubId), ("$lido", a.JournalLido ? 1 : 0), ("$em", Tempo.Utc(a.GuardadoEm)));

            // A null levantamento writes no records, only the hub_anterior row of anterior.
            foreach (var r in levantamento?.Registros ?? [])
                Sql.Executar(c, tx, """
                    insert into registro_do_hub_anterior
                      (operation_id, pasta, tipo, pagamento_id, valor, estado, comando, estado_do_comando, nsu, autorizacao, criada_em_utc)
                    values ($op, $pasta, $tipo, $pagamento, $valor, $estado, $comando, $estadoDoComando, $nsu, $autorizacao, $criada)
                    on conflict (operation_id) do nothing
                    """,
                    ("$op", r.OperationId), ("$pasta", r.Pasta), ("$tipo", Vocabulario.Texto(r.Tipo)), ("$pagamento", r.PagamentoId),
                    ("$valor", r.Valor is { } v ? Dinheiro.Texto(v) : null), ("$estado", Vocabulario.Texto(r.Estado)),
                    ("$comando", r.Comando), ("$estadoDoComando", r.EstadoDoComando is { } e ? VocabularioDaSincronizacao.Texto(e) : null),
                    ("$nsu", r.Nsu), ("$autorizacao", r.Autorizacao), ("$criada", Tempo.Utc(r.CriadaEm)));

            return true;
        });

    /// <summary>
    /// O que o Journal já abrigou — do Hub atual e dos que vieram antes.
    /// </summary>
    public static Task<(IReadOnlyList<HubAnterior> Antecessores, IReadOnlyList<RegistroDoHubAnterior> Registros)> Ler(JournalDeNegocio journal) =>
        journal.Ler(LerTudo);

    /// <summary>
    /// This uses no transaction, which lets it be passed directly to journal.Ler. The second sort
    /// keys (pasta, operation_id) give rows with equal timestamps a fixed order.
    /// </summary>
    private static (IReadOnlyList<HubAnterior> Antecessores, IReadOnlyList<RegistroDoHubAnterior> Registros) LerTudo(SqliteConnection c)
    {
        var antecessores = Sql.Consultar(c, null, """
            select * from hub_anterior order by guardado_em_utc, pasta
            """, l => new HubAnterior(
                l.GetString(l.GetOrdinal("pasta")),
                Sql.Texto(l, "hub_id"),
                Sql.Inteiro(l, "journal_lido") is 1,
                Tempo.LerUtc(l.GetString(l.GetOrdinal("guardado_em_utc")))));

        // Valor and estado_do_comando may be null. They are parsed back only when present, the
        // reverse of the Texto conversions in Gravar.
        var registros = Sql.Consultar(c, null, """
            select * from registro_do_hub_anterior order by criada_em_utc, operation_id
            """, l => new RegistroDoHubAnterior
            {
                OperationId = l.GetString(l.GetOrdinal("operation_id")),
                Tipo = Vocabulario.Tipo(l.GetString(l.GetOrdinal("tipo"))),
                PagamentoId = l.GetString(l.GetOrdinal("pagamento_id")),
                Valor = Sql.Texto(l, "valor") is { } v ? Dinheiro.Ler(v) : null,
                Estado = Vocabulario.Estado(l.GetString(l.GetOrdinal("estado"))),
                Comando = Sql.Texto(l, "comando"),
                EstadoDoComando = Sql.Texto(l, "estado_do_comando") is { } ec ? VocabularioDaSincronizacao.Estado(ec) : null,
                Nsu = Sql.Texto(l, "nsu"),
                Autorizacao = Sql.Texto(l, "autorizacao"),
                CriadaEm = Tempo.LerUtc(l.GetString(l.GetOrdinal("criada_em_utc"))),
                Pasta = l.GetString(l.GetOrdinal("pasta")),
            });

        return (antecessores, registros);
    }
}
