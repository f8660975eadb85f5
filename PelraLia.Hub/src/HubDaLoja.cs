using Microsoft.Data.Sqlite;
using PelraLia.Hub.Agente;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Reconciliacao;
using PelraLia.Hub.Relogio;
using PelraLia.Hub.Sincronizacao;
using PelraLia.Hub.Tef;

namespace PelraLia.Hub;

// A costura em processo entre o coordenador TEF e o sincronizador. A transação do
// agente e o comando `tef.iniciar` nascem na mesma escrita — o caso que umas das duas
// escritas deixaria para a partição, em que o pagamento confirmado ficaria ancorado numa
// âncora que ninguém reconheceu.
public sealed class HubDaLoja : IDisposable
{
    private HubDaLoja(JournalDeNegocio journal, IClienteDoAgente agente,
        INuvemDoHub nuvem, ITokenDoHub token)
    {
        Journal = journal;
        Relogio = new VigiaDoRelogio(journal.Relogio);
        // The sincronizador is built before the TEF coordinator because the coordinator receives
        // it in its constructor.
        Sincronizador = new Sincronizador(journal, nuvem, token, Relogio);
        Tef = new CoordenadorTef(journal, agente, Sincronizador, Relogio);
        // The hook can only be wired once Tef exists, so an acknowledged `tef.iniciar` reaches the
        // coordinator only from here on.
        Sincronizador.AoReconhecerIniciar = Tef.AoReconhecerIniciar;
        // The reconciliador is built last because it needs the coordinator, the agent and the
        // sincronizador already in place.
        Reconciliador = new Reconciliador(journal, Tef, agente, Sincronizador, Relogio);
    }

    public JournalDeNegocio Journal { get; }
    public VigiaDoRelogio Relogio { get; }
    public Sincronizador Sincronizador { get; }
    public CoordenadorTef Tef { get; }
    public Reconciliador Reconciliador { get; }

    public static HubDaLoja Abrir(OpcoesDoJournal opcoes, IClienteDoAgente agente,
        INuvemDoHub nuvem, ITokenDoHub token) =>
        new(JournalDeNegocio.Abrir(opcoes), agente, nuvem, token);

    // A reconciliação completa roda ANTES do primeiro ciclo HTTP, no arranque.
    // O sincronizador que ela acorda já corre aqui: o `tef.cancelar` que o Duplo gera pode
    // precisar subir ao hub, e o caminho de subida usa o mesmo sincronizador do regime.
    public async Task<(RelatorioDaReconciliacao Relatorio, Task Sincronizacao)> Partir(
        CancellationToken ct)
    {
        // Rodar starts only after the reconciliation awaits to completion; the reconciliation
        // report and the running loop task both go back to the caller.
        var relatorio = await Reconciliador.Executar(ct);
        var sincronizacao = Sincronizador.Rodar(ct);
        return (relatorio, sincronizacao);
    }

    // A contagem da pendência que o loop do hub imprime a cada
    // 60 s enquanto o hub estiver sem ambiente: contadores e a idade do que ainda não teve
    // ack, nunca o conteúdo. É o que um operador lê de longe para saber se a loja está só
    // offline ou travada.
    public Task<PendenciasDoHub> Pendencias() => Journal.Ler(c => new PendenciasDoHub(
        Contar(c, "select count(*) from comando_sync where ack_em_utc is null"),
        Contar(c, "select count(*) from comando_sync where estado = 'DEAD'"),
        Contar(c, "select count(*) from tentativa_tef where estado = 'UNKNOWN'"),
        Sql.Escalar(c, null, "select min(criado_em_utc) from comando_sync" +
                " where ack_em_utc is null") is string min
            ? Tempo.LerUtc(min)
            : null));

    /// <summary>
    /// Only the journal is disposed here; the agent, cloud and token passed to Abrir stay with the
    /// caller.
    /// </summary>
    public void Dispose() => Journal.Dispose();

    private static long Contar(SqliteConnection c, string sql) =>
        Convert.ToInt64(Sql.Escalar(c, null, sql), System.Globalization.CultureInfo.InvariantCulture);
}

// `MaisAntigoSemAck = null` é o estado saudável (nada esperando): cai em `null` no JSON.
public sealed record PendenciasDoHub(long ComandosSemAck, long ComandosMortos,
    long TentativasDesconhecidas, DateTimeOffset? MaisAntigoSemAck)
{
    public System.Text.Json.Nodes.JsonObject ParaJson() => new()
    {
        ["unacknowledgedCommands"] = ComandosSemAck,
        ["deadCommands"] = ComandosMortos,
        ["unknownAttempts"] = TentativasDesconhecidas,
        ["oldestUnacknowledgedAt"] = MaisAntigoSemAck is { } t ? Tempo.Utc(t) : null
    };
}
