using Microsoft.Data.Sqlite;
using PelraLia.Hub.Journal;

namespace PelraLia.Hub.Comum;

/// <summary>
/// A linha única de <c>identidade_do_hub</c> (id = 1). Nenhuma linha quer dizer hub não
/// pareado.
/// </summary>
public static class RepositorioDaIdentidade
{
    public static IdentidadeDoHub? Ler(SqliteConnection c, SqliteTransaction? tx)
        => Sql.Consultar(c, tx, @"select hub_id, tenant_id, loja_id, fuso_da_loja, loja_nome, pareado_em_utc, revogado_em_utc
  from identidade_do_hub
 where id = 1",
            l => new IdentidadeDoHub
            {
                HubId = l.GetString(0),
                TenantId = l.GetString(1),
                LojaId = l.GetString(2),
                FusoDaLoja = l.GetString(3),
                NomeDaLoja = Sql.Texto(l, "loja_nome"),
                PareadoEm = Tempo.LerUtc(l.GetString(5)),
                Revogado = !l.IsDBNull(6),
            }).SingleOrDefault();

    public static Task<IdentidadeDoHub?> Ler(JournalDeNegocio journal)
        => journal.Ler(c => Ler(c, null));

    /// <summary>
    /// The pairing writes the whole row, replacing any earlier one. A revoked identity is
    /// stamped with the journal's clock, since the record carries no revocation time.
    /// </summary>
    public static Task Gravar(JournalDeNegocio journal, IdentidadeDoHub identidade)
        => journal.Escrever((c, tx) => Sql.Executar(c, tx,
            @"insert or replace into identidade_do_hub
  (id, hub_id, tenant_id, loja_id, fuso_da_loja, loja_nome, pareado_em_utc, revogado_em_utc)
values (1, $hub, $tenant, $loja, $fuso, $nome, $pareado, $revogado)",
            ("$hub", identidade.HubId), ("$tenant", identidade.TenantId), ("$loja", identidade.LojaId),
            ("$fuso", identidade.FusoDaLoja), ("$nome", identidade.NomeDaLoja),
            ("$pareado", Tempo.Utc(identidade.PareadoEm)),
            ("$revogado", identidade.Revogado ? Tempo.Utc(journal.Relogio.GetUtcNow()) : null)));

    /// <summary>A primeira revogação fica: marcar de novo não muda o instante gravado.</summary>
    public static Task MarcarRevogado(JournalDeNegocio journal, DateTimeOffset agora)
        => journal.Escrever((c, tx) => Sql.Executar(c, tx,
            "update identidade_do_hub set revogado_em_utc = coalesce(revogado_em_utc, $em) where id = 1",
            ("$em", Tempo.Utc(agora))));
}
