using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Tef;
using Xunit;

namespace PelraLia.Tests.Tef;

/// <summary>
/// As transições da tentativa TEF no RepositorioTef, sobre um journal de verdade (SQLCipher numa pasta
/// temporária): a tabela das permitidas, a reabertura só pela nuvem e a guarda do estado de antes.
/// </summary>
public sealed class RepositorioTefTests : IAsyncLifetime
{
    private readonly MarcaDeTempo _marca = MarcaDeTempo.Agora(TimeProvider.System, "America/Sao_Paulo", null);
    private JournalDeTeste _hub = null!;

    public async Task InitializeAsync() => _hub = await JournalDeTeste.Abrir();

    public Task DisposeAsync()
    {
        _hub.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>Uma venda nova em CREATED no caixa dado, levada pelo caminho dado.</summary>
    private Task<string> Venda(string caixa, params EstadoDaTentativa[] caminho) =>
        _hub.Journal.Escrever((c, tx) => JournalDeTeste.Venda(c, tx, caixa, _marca, caminho));

    private Task<TentativaTef> Ler(string op) => _hub.Journal.Ler(c => RepositorioTef.Ler(c, null, op)!);

    private Task<List<(string? De, string Para)>> Historia(string op) => _hub.Journal.Ler(c => Sql.Consultar(c, null,
        "select de, para from transicao_tef where operation_id = $op order by id",
        l => (Sql.Texto(l, "de"), l.GetString(1)), ("$op", op)));

    [Fact]
    public async Task ATentativaAndaPelaTabelaEDeixaCadaPasso()
    {
        var op = await Venda(Guid.NewGuid().ToString(), EstadoDaTentativa.Started, EstadoDaTentativa.AwaitingCustomer,
            EstadoDaTentativa.Unknown, EstadoDaTentativa.Abandoned);

        Assert.Equal(EstadoDaTentativa.Abandoned, (await Ler(op)).Estado);
        Assert.Equal(
            new List<(string?, string)> { (null, "CREATED"), ("CREATED", "STARTED"), ("STARTED", "AWAITING_CUSTOMER"), ("AWAITING_CUSTOMER", "UNKNOWN"), ("UNKNOWN", "ABANDONED") },
            await Historia(op));
    }

    [Fact]
    public async Task SoANuvemReabreUmaTentativaFechadaESemPrenderOCaixa()
    {
        var caixa = Guid.NewGuid().ToString();
        var op = await Venda(caixa, EstadoDaTentativa.Started, EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.Confirmed);

        await _hub.Journal.Escrever((c, tx) =>
        {
            RepositorioTef.VoltarAConferir(c, tx, op, EstadoDaTentativa.Confirmed, "UNKNOWN_RESULT", "a nuvem pediu", _marca);
            return true;
        });

        var reaberta = await Ler(op);
        Assert.Equal((EstadoDaTentativa.Unknown, "UNKNOWN_RESULT"), (reaberta.Estado, reaberta.ConferirPelaNuvem));
        // A conferência da nuvem não é pendência do caixa: o repositório e o índice do banco deixam outra começar.
        Assert.Null(await _hub.Journal.Ler(c => RepositorioTef.EmAbertoNoCaixa(c, null, caixa)));
        await Venda(caixa);
    }

    [Theory]
    // Fora da tabela: pular o agente.
    [InlineData(new EstadoDaTentativa[0], EstadoDaTentativa.Created, EstadoDaTentativa.Confirmed, null)]
    // Reabrir uma fechada sem o código da nuvem.
    [InlineData(new[] { EstadoDaTentativa.Started, EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.Confirmed },
        EstadoDaTentativa.Confirmed, EstadoDaTentativa.Unknown, null)]
    // O código da nuvem num desfecho comum.
    [InlineData(new[] { EstadoDaTentativa.Started, EstadoDaTentativa.AwaitingCustomer },
        EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.Unknown, "UNKNOWN_RESULT")]
    // Permitida pela tabela, mas a tentativa já não está no estado de antes.
    [InlineData(new[] { EstadoDaTentativa.Started }, EstadoDaTentativa.Created, EstadoDaTentativa.Started, null)]
    public async Task UmaTransicaoRecusadaNaoMudaNada(EstadoDaTentativa[] caminho, EstadoDaTentativa de, EstadoDaTentativa para, string? codigoDaNuvem)
    {
        var op = await Venda(Guid.NewGuid().ToString(), caminho);
        var antes = await Historia(op);

        await Assert.ThrowsAsync<InvalidOperationException>(() => _hub.Journal.Escrever((c, tx) =>
        {
            RepositorioTef.Transitar(c, tx, op, de, para, "teste", _marca, conferirPelaNuvem: codigoDaNuvem);
            return true;
        }));

        Assert.Equal(caminho.Length == 0 ? EstadoDaTentativa.Created : caminho[^1], (await Ler(op)).Estado);
        Assert.Equal(antes, await Historia(op));
    }
}
