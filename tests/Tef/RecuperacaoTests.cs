/*
 * Checks the startup recovery of ExecutorDeTef over a real agente.db in a temporary folder.
 * Pendente inserts operations in a given state, and the scripted provider returns a fixed last
 * return. Recuperar starts and disposes a fresh executor, then reads the operation back. Casa is a
 * last return that matches a Pendente sale. Each theory case changes one detail and expects the
 * recovery to refuse adoption with a specific code while still concluding the operation. Other
 * tests cover which operation adopts, and an operation that stays pending when the provider cannot
 * be reached.
 */
using PelraLia.Agent.Tef;
using Xunit;

namespace PelraLia.Tests.Tef;

/// <summary>
/// A recuperação da partida do ExecutorDeTef sobre um journal de verdade (agente.db numa pasta temporária): só a
/// operação em andamento mais nova adota o ultimo_retorno do provedor, e só se ele for dela.
/// </summary>
public sealed class RecuperacaoTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance gives each test its own folder, which Dispose deletes after closing
    /// the journal.
    /// </summary>
    private readonly string _pasta = Path.Combine(Path.GetTempPath(), "recuperacao-tef-" + Guid.NewGuid());
    private readonly JournalTecnico _journal;
    private readonly ProvedorDeMentira _provedor = new();
    /// <summary>
    /// Two minutes in the past. It serves as creation, start and update time, and as the base for
    /// the return's timestamp.
    /// </summary>
    private readonly DateTimeOffset _inicio = DateTimeOffset.UtcNow.AddMinutes(-2);

    /// <summary>
    /// The fixed key ignores the folder and whether the journal exists, so reopening reads the same
    /// file.
    /// </summary>
    public RecuperacaoTests() => _journal = JournalTecnico.Abrir(_pasta, new ChaveFixa());

    public void Dispose()
    {
        _journal.Dispose();
        Directory.Delete(_pasta, recursive: true);
    }

    /// <summary>Uma venda no crédito de R$ 25,00 que chamou o TEF em _inicio e ficou sem desfecho.</summary>
    private OperacaoTef Pendente(EstadoDaOperacaoTef estado = EstadoDaOperacaoTef.EmAndamento, DateTimeOffset? iniciada = null)
    {
        // Only EmAndamento gets a start time, defaulting to _inicio. Other states are left with
        // IniciadaEm null.
        var op = new OperacaoTef
        {
            OperationId = Guid.CreateVersion7().ToString(),
            DeviceOperationId = Guid.CreateVersion7().ToString(),
            Provedor = ProvedorDeMentira.NomeFixo,
            Tipo = TipoDeOperacaoTef.Venda,
            Parametros = new ParametrosDaOperacaoTef { Valor = 25.00m, Forma = FormaDoTef.Credito },
            HashDoPedido = new string('a', 64),
            Estado = estado,
            CriadaEm = _inicio,
            IniciadaEm = estado == EstadoDaOperacaoTef.EmAndamento ? iniciada ?? _inicio : null,
            AtualizadaEm = _inicio,
        };
        _journal.Inserir(op);
        return op;
    }

    /// <summary>
    /// O ultimo_retorno que é desta operação: a data 4 s antes do início (dentro da folga do relógio) e o
    /// parcelado contra o crédito à vista (só débito contra não débito é outra venda).
    /// </summary>
    private RetornoDoProvedor Casa() => new()
    {
        Situacao = SituacaoDaChamada.Respondeu,
        Tipo = TipoDoRetornoTef.Venda,
        Desfecho = DesfechoTef.Aprovada,
        IdDaInteracao = "interacao-1",
        Resultado = new ResultadoTef
        {
            Tipo = TipoDeOperacaoTef.Venda,
            Provedor = ProvedorDeMentira.NomeFixo,
            Valor = 25.00m,
            DataHora = _inicio.AddSeconds(-4).ToOffset(TimeSpan.FromHours(-3)),
            Forma = FormaDoTef.CreditoParcelado,
            CodigoDeControle = "controle-1",
        },
    };

    private async Task<OperacaoTef> Recuperar(string deviceOperationId)
    {
        // IniciarAsync runs the recovery. The executor is disposed before the test asserts on the
        // journal.
        using var executor = new ExecutorDeTef(_provedor, _journal);
        await executor.IniciarAsync();
        return _journal.Obter(deviceOperationId)!;
    }

    [Theory]
    [InlineData("casa", null)]
    [InlineData("http", "recovery_http_500")]
    [InlineData("tipo", "recovery_not_found")]
    [InlineData("valor", "recovery_not_found")]
    [InlineData("tempo", "recovery_not_found")]
    [InlineData("forma", "recovery_not_found")]
    [InlineData("sem id", "recovery_not_found")]
    [InlineData("id de outra", "recovery_already_adopted")]
    public async Task OUltimoRetornoSoEAdotadoSeForDestaOperacao(string diferenca, string? falha)
    {
        var casa = Casa();
        // Each case changes one detail from Casa: no HTTP answer (500), an administrative return,
        // 25.01 instead of 25.00, 6 s before the start, debit instead of credit, or a blank
        // interaction id.
        _provedor.Ultimo = diferenca switch
        {
            "http" => new RetornoDoProvedor { Situacao = SituacaoDaChamada.SemResposta, StatusHttp = 500, Detalhe = "erro" },
            "tipo" => casa with { Tipo = TipoDoRetornoTef.Administrativa },
            "valor" => casa with { Resultado = casa.Resultado! with { Valor = 25.01m } },
            "tempo" => casa with { Resultado = casa.Resultado! with { DataHora = _inicio.AddSeconds(-6) } },
            "forma" => casa with { Resultado = casa.Resultado! with { Forma = FormaDoTef.Debito } },
            "sem id" => casa with { IdDaInteracao = " " },
            _ => casa,
        };
        if (diferenca == "id de outra")
        {
            // Uma operação já encerrada que adotou esta mesma interação.
            var outra = Pendente(EstadoDaOperacaoTef.Registrada);
            // A finished operation that already adopted interacao-1, written as a change from
            // Registrada to Entregue. The same return must then be refused with
            // recovery_already_adopted.
            _journal.Gravar(outra, outra with
            {
                Estado = EstadoDaOperacaoTef.Entregue, Desfecho = DesfechoTef.Aprovada, IdDaInteracao = "interacao-1",
            });
        }
        var op = Pendente();

        var depois = await Recuperar(op.DeviceOperationId);

        // Recovery concludes the operation in every case. Adoption gives Aprovada and the
        // interaction id, and a refusal gives Desconhecida with no id.
        Assert.Equal(EstadoDaOperacaoTef.Concluida, depois.Estado);
        Assert.Equal(falha, depois.CodigoDaFalha);
        Assert.Equal(falha is null ? DesfechoTef.Aprovada : DesfechoTef.Desconhecida, depois.Desfecho);
        Assert.Equal(falha is null ? "interacao-1" : null, depois.IdDaInteracao);
    }

    [Fact]
    public async Task SoAMaisNovaEmAndamentoAdotaEARegistradaFicaSemEfeito()
    {
        // registrada never called the TEF. velha started 30 s before nova, so nova is the newest
        // in progress and the only one that may adopt.
        var registrada = Pendente(EstadoDaOperacaoTef.Registrada);
        var velha = Pendente(iniciada: _inicio.AddSeconds(-30));
        var nova = Pendente();
        _provedor.Ultimo = Casa();

        var depois = await Recuperar(nova.DeviceOperationId);

        Assert.Equal(DesfechoTef.Aprovada, depois.Desfecho);
        // The older in-progress operation loses to the newer one and is closed as unknown.
        Assert.Equal((DesfechoTef.Desconhecida, "recovery_superseded"),
            (_journal.Obter(velha.DeviceOperationId)!.Desfecho, _journal.Obter(velha.DeviceOperationId)!.CodigoDaFalha));
        Assert.Equal((DesfechoTef.SemEfeito, "agent_stopped_before_call"),
            (_journal.Obter(registrada.DeviceOperationId)!.Desfecho, _journal.Obter(registrada.DeviceOperationId)!.CodigoDaFalha));
    }

    [Fact]
    public async Task SemCanalComOProvedorAOperacaoContinuaPendente()
    {
        var op = Pendente();
        // With no connection to the provider, nothing can be decided, so the operation is expected
        // to stay EmAndamento without an outcome.
        _provedor.Ultimo = new RetornoDoProvedor { Situacao = SituacaoDaChamada.NaoConectou, Detalhe = "recusou a conexao" };

        var depois = await Recuperar(op.DeviceOperationId);

        Assert.Equal(EstadoDaOperacaoTef.EmAndamento, depois.Estado);
        Assert.Null(depois.Desfecho);
    }

    private sealed class ChaveFixa : IChaveDoJournal
    {
        public string Obter(string pasta, bool journalExiste) => "chave-do-teste";
    }

    /// <summary>Responde só o último retorno; vender e cancelar não fazem parte da recuperação.</summary>
    private sealed class ProvedorDeMentira : IProvedorDeTef
    {
        public const string NomeFixo = "ELGIN_TEF_WEB";
        /// <summary>
        /// Defaults to a return that could not connect.
        /// </summary>
        public RetornoDoProvedor Ultimo { get; set; } = new() { Situacao = SituacaoDaChamada.NaoConectou };
        public string Nome => NomeFixo;
        public bool ConfirmaSozinho => true;

        /// <summary>
        /// Selling or cancelling throws, so any such call during recovery fails the test.
        /// </summary>
        public Task<RetornoDoProvedor> VenderAsync(PedidoDeVendaTef pedido, CancellationToken cancelamento)
            => throw new InvalidOperationException("a recuperacao nao vende");

        public Task<RetornoDoProvedor> CancelarAsync(PedidoDeCancelamentoTef pedido, CancellationToken cancelamento)
            => throw new InvalidOperationException("a recuperacao nao cancela");

        public Task<RetornoDoProvedor> UltimoRetornoAsync(CancellationToken cancelamento) => Task.FromResult(Ultimo);
    }
}
