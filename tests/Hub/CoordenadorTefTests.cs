/*
 * Checks the refusals of CoordenadorTef.PedirVenda over a real journal: a reused idempotency key
 * with a different request, a second operation on a terminal that already has one open, and a
 * clock out of bounds. InitializeAsync builds a fresh journal and coordinator for each test and
 * calls Liberar before any request. The cloud double accepts every start and the agent double
 * throws on every TEF call, so each outcome comes from the coordinator and the journal alone.
 */
using PelraLia.Hub.Agente;
using PelraLia.Hub.Relogio;
using PelraLia.Hub.Sincronizacao;
using PelraLia.Hub.Tef;
using Xunit;

namespace PelraLia.Tests.Hub;

/// <summary>
/// O CoordenadorTef sobre um journal de verdade (SQLCipher numa pasta temporaria), com o agente e a nuvem
/// de mentira: a nuvem aceita todo inicio, e o agente nunca e chamado nestes pedidos.
/// </summary>
public sealed class CoordenadorTefTests : IAsyncLifetime
{
    private readonly NuvemQueAceita _nuvem = new();
    private JournalDeTeste _hub = null!;
    private VigiaDoRelogio _relogio = null!;
    private CoordenadorTef _tef = null!;

    public async Task InitializeAsync()
    {
        _hub = await JournalDeTeste.Abrir();
        _relogio = new VigiaDoRelogio(TimeProvider.System);
        _tef = new CoordenadorTef(_hub.Journal, new AgenteQueNaoResponde(), _nuvem, _relogio);
        _tef.Liberar();
    }

    public Task DisposeAsync()
    {
        _hub.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Static, so every test uses the same terminal; xUnit builds a new instance and journal per
    /// test, so operations from different tests never meet.
    /// </summary>
    private static readonly string Caixa = Guid.NewGuid().ToString();

    private static PedidoDeVendaTef Venda(string chave, decimal valor = 10.50m) => new()
    {
        IdempotencyKey = chave,
        TerminalId = Caixa,
        VendaId = "0190a1b2-c3d4-7e5f-8a9b-0c1d2e3f4a5b",
        Valor = valor,
        Forma = FormaTef.Debito,
    };

    [Fact]
    public async Task AMesmaChaveComOutroPedidoERecusada()
    {
        await _tef.PedirVenda(Venda("venda-chave-0002"));

        // Same key, but amount 99.90 instead of 10.50: refused as an idempotency conflict.
        var recusa = await Assert.ThrowsAsync<RecusaDoHub>(() => _tef.PedirVenda(Venda("venda-chave-0002", 99.90m)));
        Assert.Equal(CodigoDaRecusa.ConflitoDeIdempotencia, recusa.Codigo);
    }

    [Fact]
    public async Task UmaSegundaOperacaoNoMesmoCaixaERecusada()
    {
        var primeira = await _tef.PedirVenda(Venda("venda-chave-0003"));

        var recusa = await Assert.ThrowsAsync<RecusaDoHub>(() => _tef.PedirVenda(Venda("venda-chave-0004")));
        Assert.Equal(CodigoDaRecusa.OutraOperacaoEmAberto, recusa.Codigo);
        // The refusal carries the operationId of the operation still open on that terminal.
        Assert.Equal(primeira.Tentativa.OperationId, recusa.OperationId);
    }

    [Fact]
    public async Task ComORelogioForaDoLimiteNadaComeca()
    {
        var agora = DateTimeOffset.UtcNow;
        // Registers a reading ten minutes ahead of now, after which the next request is refused
        // with RelogioForaDoLimite.
        _relogio.Registrar(agora.AddMinutes(10), agora, agora);

        var recusa = await Assert.ThrowsAsync<RecusaDoHub>(() => _tef.PedirVenda(Venda("venda-chave-0005")));
        Assert.Equal(CodigoDaRecusa.RelogioForaDoLimite, recusa.Codigo);
    }

    /// <summary>Registra todo inicio.</summary>
    private sealed class NuvemQueAceita : ISaidaParaANuvem
    {
        public string Parada => "";

        public Task<DesfechoDoIniciar> EnviarIniciar(long localSequence, CancellationToken ct)
            => Task.FromResult(new DesfechoDoIniciar { Tipo = TipoDeDesfechoDoIniciar.Aceito });

        public void Despertar() { }
    }

    private sealed class AgenteQueNaoResponde : IClienteDoAgente
    {
        /// <summary>
        /// Every TEF call fails as if the agent were unreachable, while text printing returns
        /// Falhou without throwing.
        /// </summary>
        public Task<OperacaoNoAgente> OrdenarTef(OrdemTef ordem, CancellationToken ct) => throw new HttpRequestException("sem agente");
        public Task<OperacaoNoAgente?> ConsultarTef(string deviceOperationId, CancellationToken ct) => throw new HttpRequestException("sem agente");
        public Task<RecuperacaoDoAgente> RecuperarPendencias(CancellationToken ct) => throw new HttpRequestException("sem agente");
        public Task<DesfechoDaImpressao> ImprimirTexto(ImpressaoDeTexto pedido, CancellationToken ct) => Task.FromResult(DesfechoDaImpressao.Falhou);
    }
}
