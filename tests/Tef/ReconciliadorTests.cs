/*
 * Runs Reconciliador.Executar over a real journal with a scripted agent and a cloud that never
 * answers. Venda seeds each attempt at a chosen point of its path with a tef.iniciar command. It
 * can also force that command's state as if the cloud had already replied. NoEstado builds the
 * agent's view of an order, with the same payload hash the hub computes. Journal, coordinator,
 * synchronizer and reconciler share one journal and clock. The tests check each attempt's final
 * state and failure code, the report, and that the coordinator becomes ready after a run.
 */
using System.Text.Json.Nodes;
using PelraLia.Hub.Agente;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Reconciliacao;
using PelraLia.Hub.Relogio;
using PelraLia.Hub.Sincronizacao;
using PelraLia.Hub.Tef;
using Xunit;

namespace PelraLia.Tests.Tef;

/// <summary>
/// O Reconciliador sobre um journal de verdade (SQLCipher numa pasta temporária), com o agente de mentira e a nuvem
/// sem rede: cada tentativa deixada em aberto ganha o desfecho que o seu estado e o agente permitem.
/// </summary>
public sealed class ReconciliadorTests : IAsyncLifetime
{
    private readonly VigiaDoRelogio _relogio = new(TimeProvider.System);
    private readonly AgenteDeMentira _agente = new();
    private JournalDeTeste _hub = null!;
    private CoordenadorTef _coordenador = null!;
    private Reconciliador _reconciliador = null!;

    public async Task InitializeAsync()
    {
        _hub = await JournalDeTeste.Abrir();
        // Every send returns SemResposta, so no queued command ever gets a cloud reply during the
        // test.
        var sincronizador = new Sincronizador(_hub.Journal, new NuvemSemRede(), new TokenFixo(), _relogio);
        _coordenador = new CoordenadorTef(_hub.Journal, _agente, sincronizador, _relogio);
        // The reconciler uses the same coordinator and agent, so Desfecho reads what it wrote and
        // Consultas counts its queries.
        _reconciliador = new Reconciliador(_hub.Journal, _coordenador, _agente, sincronizador, _relogio);
    }

    public Task DisposeAsync()
    {
        _hub.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Uma venda de R$ 10,50 no débito, com o seu tef.iniciar na fila, levada pelo caminho dado; o
    /// estadoDoIniciar, se dado, é o do comando com a resposta da nuvem já gravada.
    /// </summary>
    private Task<TentativaTef> Venda(string? estadoDoIniciar, params EstadoDaTentativa[] caminho) => _hub.Journal.Escrever((c, tx) =>
    {
        var caixa = Guid.NewGuid().ToString();
        var marca = MarcaDeTempo.Agora(TimeProvider.System, _hub.Identidade.FusoDaLoja, null);
        var op = JournalDeTeste.Venda(c, tx, caixa, marca, caminho);
        var seq = FilaDeComandos.Enfileirar(c, tx, _hub.Identidade, caixa, op, "tef.iniciar", new JsonObject { ["amount"] = "10.50" }, marca);
        // Simulates a cloud reply already recorded. It writes the state and the error code
        // sale_not_found straight onto the row identified by the local_sequence that Enfileirar
        // returned.
        if (estadoDoIniciar is not null)
            Sql.Executar(c, tx, "update comando_sync set estado = $estado, ultimo_erro_codigo = 'sale_not_found' where local_sequence = $s",
                ("$estado", estadoDoIniciar), ("$s", seq));
        return RepositorioTef.Ler(c, tx, op)!;
    });

    /// <summary>
    /// The path of an order that reached the agent and was waiting for the customer.
    /// </summary>
    private static readonly EstadoDaTentativa[] NoAgente = [EstadoDaTentativa.Started, EstadoDaTentativa.AwaitingCustomer];

    /// <summary>O que o agente diz da ordem desta tentativa: a mesma ordem que o hub montaria.</summary>
    private static OperacaoNoAgente NoEstado(TentativaTef t, EstadoNoAgente estado) => new()
    {
        OperationId = t.OperationId,
        DeviceOperationId = t.DeviceOperationId,
        PayloadHash = new OrdemTef
        {
            OperationId = t.OperationId, DeviceOperationId = t.DeviceOperationId, Funcao = TipoDeOperacaoTef.Venda,
            Valor = t.Valor!.Value, Forma = t.Forma,
        }.PayloadHash,
        Estado = estado,
        Transacao = estado == EstadoNoAgente.Confirmed
            ? new RegistroTef { Tipo = TipoDeOperacaoTef.Venda, Nsu = "123456", Valor = 10.50m }
            : null,
        PreparadaEm = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// Reads back through the coordinator and keeps only the state and the failure code.
    /// </summary>
    private async Task<(EstadoDaTentativa Estado, string? Falha)> Desfecho(TentativaTef t)
    {
        var lida = (await _coordenador.Obter(t.OperationId))!;
        return (lida.Estado, lida.Falha?.Codigo);
    }

    [Fact]
    public async Task CadaTentativaEmAbertoGanhaODesfechoQueOEstadoEOAgentePermitem()
    {
        // Created with no cloud reply: expected to stay Created and to be listed in
        // EsperandoANuvem.
        var semResposta = await Venda(null);
        // Its tef.iniciar is DEAD, so the attempt is expected to end Refused.
        var recusadaNaNuvem = await Venda("DEAD");
        // Stopped at Started, so the agent never had the order. It is expected to end
        // FailedNoEffect with hub_gave_up.
        var semOrdem = await Venda(null, EstadoDaTentativa.Started);
        var aprovada = await Venda(null, NoAgente);
        var emCurso = await Venda(null, NoAgente);
        var desconhecidaDoAgente = await Venda(null, NoAgente);
        var semRespostaDoAgente = await Venda(null, NoAgente);
        var jaFechada = await Venda(null, [.. NoAgente, EstadoDaTentativa.Denied]);
        // With Recuperacao set, recovery answers with empty lists, so AgenteRespondeu is true and
        // each order is queried.
        _agente.Recuperacao = new RecuperacaoDoAgente([], []);
        _agente.Operacoes[aprovada.DeviceOperationId] = NoEstado(aprovada, EstadoNoAgente.Confirmed);
        _agente.Operacoes[emCurso.DeviceOperationId] = NoEstado(emCurso, EstadoNoAgente.AwaitingCustomer);
        // A null entry means the agent answers but does not know the order, giving
        // device_order_not_found. semRespostaDoAgente has no entry, so its query throws and it
        // becomes agent_unreachable.
        _agente.Operacoes[desconhecidaDoAgente.DeviceOperationId] = null;
        // The coordinator is not ready until a reconciliation has run.
        Assert.False(_coordenador.Pronto);

        var relatorio = await _reconciliador.Executar();

        Assert.True(relatorio.AgenteRespondeu);
        Assert.Equal(new[] { semResposta.OperationId }, relatorio.EsperandoANuvem);
        Assert.Equal((EstadoDaTentativa.Created, null), await Desfecho(semResposta));
        Assert.Equal((EstadoDaTentativa.Refused, null), await Desfecho(recusadaNaNuvem));
        Assert.Equal((EstadoDaTentativa.FailedNoEffect, "hub_gave_up"), await Desfecho(semOrdem));
        Assert.Equal((EstadoDaTentativa.Confirmed, null), await Desfecho(aprovada));
        Assert.Equal("123456", (await _coordenador.Obter(aprovada.OperationId))!.Registro?.Nsu);
        Assert.Equal((EstadoDaTentativa.Unknown, "unresolved_after_recovery"), await Desfecho(emCurso));
        Assert.Equal((EstadoDaTentativa.FailedNoEffect, "device_order_not_found"), await Desfecho(desconhecidaDoAgente));
        Assert.Equal((EstadoDaTentativa.Unknown, "agent_unreachable"), await Desfecho(semRespostaDoAgente));
        Assert.Equal((EstadoDaTentativa.Denied, null), await Desfecho(jaFechada));
        // Six attempts close: the refused one, semOrdem, aprovada, emCurso, desconhecidaDoAgente
        // and semRespostaDoAgente. semResposta stays Created, and jaFechada was already Denied.
        Assert.Equal(6, relatorio.Fechadas.Count);
        Assert.DoesNotContain(relatorio.Fechadas, f => f.OperationId == jaFechada.OperationId);
        Assert.True(_coordenador.Pronto);
    }

    [Fact]
    public async Task SemOAgenteQuemEsperavaOClienteFicaDesconhecido()
    {
        // Recuperacao stays null, so recovery throws. The Confirmed answer in Operacoes is never
        // read, and the attempt goes Unknown with agent_unreachable.
        var esperando = await Venda(null, NoAgente);
        _agente.Operacoes[esperando.DeviceOperationId] = NoEstado(esperando, EstadoNoAgente.Confirmed);

        var relatorio = await _reconciliador.Executar();

        Assert.False(relatorio.AgenteRespondeu);
        Assert.Equal((EstadoDaTentativa.Unknown, "agent_unreachable"), await Desfecho(esperando));
        // Once recovery fails, no per-order query is made, yet the coordinator still ends ready.
        Assert.Equal(0, _agente.Consultas);
        Assert.True(_coordenador.Pronto);
    }

    /// <summary>
    /// Sem Recuperacao, a recuperação de pendências não responde; ConsultarTef devolve o que está em Operacoes e,
    /// para a ordem que não está lá, não responde.
    /// </summary>
    private sealed class AgenteDeMentira : IClienteDoAgente
    {
        public RecuperacaoDoAgente? Recuperacao { get; set; }
        public Dictionary<string, OperacaoNoAgente?> Operacoes { get; } = new();
        public int Consultas { get; private set; }

        /// <summary>
        /// Throws so that any order sent during reconciliation fails the test.
        /// </summary>
        public Task<OperacaoNoAgente> OrdenarTef(OrdemTef ordem, CancellationToken ct) => throw new InvalidOperationException("a reconciliacao nao ordena");

        public Task<OperacaoNoAgente?> ConsultarTef(string deviceOperationId, CancellationToken ct)
        {
            Consultas++;
            // TryGetValue tells a key with a null value, where the agent does not know the order,
            // from a missing key, which throws as an unreachable agent.
            return Operacoes.TryGetValue(deviceOperationId, out var o) ? Task.FromResult(o) : throw new HttpRequestException("sem agente");
        }

        public Task<RecuperacaoDoAgente> RecuperarPendencias(CancellationToken ct)
            => Recuperacao is { } r ? Task.FromResult(r) : throw new HttpRequestException("sem agente");

        /// <summary>
        /// Printing is outside reconciliation and always reports a failure.
        /// </summary>
        public Task<DesfechoDaImpressao> ImprimirTexto(ImpressaoDeTexto pedido, CancellationToken ct) => Task.FromResult(DesfechoDaImpressao.Falhou);
    }

    private sealed class NuvemSemRede : INuvemDoHub
    {
        /// <summary>
        /// Every command comes back without a response, as if offline.
        /// </summary>
        public Task<RespostaDaNuvem> EnviarComando(string envelope, string token, CancellationToken ct)
            => Task.FromResult(RespostaDaNuvem.SemResposta("sem rede"));
    }
}
