/*
 * Exercises RegistroDeTrabalhos over a fake printer set and a fresh temp data folder per test. It
 * covers deduplication by job id, also after a restart over the same folder, conflicts between
 * formats, the route each format takes, failures before or at the spooler, tracking through the
 * queue, and cancellation while a job waits for its turn. The fake records every send before it
 * may throw, so Enviados counts attempts. It answers queue reads from the Fila dictionary, keyed
 * by document name, and its clock advances ten minutes per read.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using PelraLia.Agent;
using PelraLia.Agent.Impressao;
using PelraLia.Agent.Trabalhos;
using Xunit;

namespace PelraLia.Tests.Agente;

public sealed class RegistroDeTrabalhosTests : IDisposable
{
    private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.7 venda");

    /// <summary>
    /// Each test instance gets its own folder, and Dispose deletes it along with everything the
    /// registry wrote there.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("pelralia-trabalhos-").FullName;
    private readonly ImpressorasDeTeste _impressoras = new();
    private readonly RegistroDeTrabalhos _registro;

    public RegistroDeTrabalhosTests() => _registro = Novo();

    public void Dispose()
    {
        _registro.Dispose();
        Directory.Delete(_pasta, recursive: true);
    }

    [Fact]
    public async Task OMesmoPedidoNaoImprimeDuasVezesNemDepoisDeReiniciar()
    {
        // The tuple gives the job and whether this call created it.
        var (primeiro, novo) = await _registro.ImprimirAsync("v1", "XP-80", 80, "Venda #1", Pdf, default);
        Assert.True(novo);

        // A impressora vale sem diferença de maiúsculas.
        var (repetido, novoDeNovo) = await _registro.ImprimirAsync("v1", "xp-80", 80, "Venda #1", Pdf, default);
        Assert.False(novoDeNovo);
        Assert.Equal(primeiro, repetido);

        // A second registry over the same folder must find v1 in what the first one persisted and
        // return the same job without sending again.
        using var reiniciado = Novo();
        var (doJournal, novoNoReinicio) = await reiniciado.ImprimirAsync("v1", "XP-80", 80, "Venda #1", Pdf, default);
        Assert.False(novoNoReinicio);
        Assert.Equal(primeiro, doJournal);

        Assert.Single(_impressoras.Enviados);
    }

    [Fact]
    public async Task OMesmoIdEmOutroFormatoEConflito()
    {
        await _registro.ImprimirEtiquetaAsync("e1", "XP-80", "Etiqueta 7", Pdf, 1, default);

        // An id already used for a label cannot be reused for a PDF. The conflict carries the id,
        // and nothing more is sent.
        var conflito = await Assert.ThrowsAsync<ConflitoDeTrabalho>(() => _registro.ImprimirAsync("e1", "XP-80", 0, "Etiqueta 7", Pdf, default));

        Assert.Equal("e1", conflito.Id);
        Assert.Single(_impressoras.Enviados);
    }

    [Fact]
    public async Task CadaFormatoVaiPeloSeuCaminho()
    {
        var (pdf, _) = await _registro.ImprimirAsync("p1", "XP-80", 80, "Venda #1", Pdf, default);
        var (texto, _) = await _registro.ImprimirTextoAsync("t1", "XP-80", 58, "Via", "Pão", corte: true, default);
        var (etiqueta, _) = await _registro.ImprimirEtiquetaAsync("e1", "XP-80", "Etiqueta 7", Pdf, 3, default);

        // A PDF goes through EnviarAsync, text goes as raw ESC/POS bytes through EnviarBrutoAsync,
        // and a label goes with its copy count through EnviarEtiquetaAsync.
        Assert.Equal(new[] { "pdf", "bruto", "etiqueta x3" }, _impressoras.Enviados.Select(e => e.Como));
        Assert.Equal(ViaEmTexto.EscPos("Pão", 58, corte: true), _impressoras.Enviados[1].Dados);
        Assert.All(new[] { pdf, texto, etiqueta }, t => Assert.Equal(EstadoDoTrabalho.EntregueAFila, t.Estado));
        // The page counts are 2 for the PDF, as the fake's EnviarAsync returns, 1 for the text,
        // and 3 for the label, the copies the fake reports.
        Assert.Equal((2, 1, 3), (pdf.Paginas, texto.Paginas, etiqueta.Paginas));

        // A etiqueta guarda o papel que de fato saiu.
        Assert.Equal(52, etiqueta.LarguraPapelMm);
        Assert.Equal("51,6 × 25 mm", etiqueta.Papel);
        Assert.Equal("papel trocado", etiqueta.Aviso);
    }

    [Theory]
    [InlineData("Sumida", "impressora_nao_encontrada", false)]
    [InlineData("Vazia", "printer_unavailable", false)]
    [InlineData("Quebrada", "spooler_recusou", true)]
    [InlineData("Estranha", "print_failed", true)]
    public async Task OQueNaoChegaAFilaFalha(string impressora, string codigo, bool tentou)
    {
        // Sumida is not installed and Vazia is the only fake that is out of paper, so both fail
        // before any send. Quebrada's FalhaDeImpressao keeps its own code, while Estranha's plain
        // exception becomes print_failed. Both of those were sent, and Estranha's busy state did
        // not stop the send.
        var (trabalho, novo) = await _registro.ImprimirAsync("v1", impressora, 80, "Venda #1", Pdf, default);

        // A failed job still counts as created by this call and is concluded at once.
        Assert.True(novo);
        Assert.Equal(EstadoDoTrabalho.Falhou, trabalho.Estado);
        Assert.True(trabalho.Concluido);
        Assert.Equal(codigo, trabalho.CodigoDaFalha);
        Assert.Equal(tentou, _impressoras.Enviados.Count == 1);
    }

    [Fact]
    public async Task AFilaLevaOTrabalhoAteOFim()
    {
        var (travado, _) = await _registro.ImprimirAsync("v1", "XP-80", 80, "Venda #1", Pdf, default);
        var (apagado, _) = await _registro.ImprimirAsync("v3", "XP-80", 80, "Venda #3", Pdf, default);

        // The fake queue is keyed by the job's name in the queue, and any name not set there reads
        // as still queued.
        _impressoras.Fila[travado.NomeNaFila] = new(SituacaoNaFila.ComProblema, "sem papel");
        Assert.Equal(EstadoDoTrabalho.ComProblema, _registro.Reler("v1")!.Estado);
        _impressoras.Fila[travado.NomeNaFila] = new(SituacaoNaFila.ForaDaFila, null!);
        var saiu = _registro.Reler("v1")!;
        // Leaving the queue after a problem is not read as a plain success, and the detail names
        // the problem last seen.
        Assert.Equal((EstadoDoTrabalho.SaiuDepoisDeProblema, "saiu da fila depois de: sem papel"), (saiu.Estado, saiu.Detalhe));

        // Concluído não muda mais, nem pelo que a fila disser depois.
        _impressoras.Fila[travado.NomeNaFila] = new(SituacaoNaFila.Impresso, null!);
        Assert.Equal(EstadoDoTrabalho.SaiuDepoisDeProblema, _registro.Reler("v1")!.Estado);

        _impressoras.Fila[apagado.NomeNaFila] = new(SituacaoNaFila.Apagado, null!);
        Assert.Equal(EstadoDoTrabalho.SaiuDepoisDeProblema, _registro.Reler("v3")!.Estado);
    }

    [Fact]
    public async Task ApagadoDaFilaDepoisDoCancelamentoContinuaCancelado()
    {
        var (pendente, _) = await _registro.ImprimirAsync("v1", "XP-80", 80, "Venda #1", Pdf, default);
        _registro.Cancelar("v1");

        // The queue later reporting Apagado must not replace the Cancelado state set just before.
        _impressoras.Fila[pendente.NomeNaFila] = new(SituacaoNaFila.Apagado, null!);

        Assert.Equal(EstadoDoTrabalho.Cancelado, _registro.Reler("v1")!.Estado);
    }

    [Fact]
    public async Task OQueDesisteNaEsperaDaVezNaoImprime()
    {
        // A Lenta segura a vez até a porta abrir; os dois seguintes esperam por ela.
        var segurando = _registro.ImprimirAsync("v1", "Lenta", 80, "Venda #1", Pdf, default);
        var cancelado = _registro.ImprimirAsync("v2", "XP-80", 80, "Venda #2", Pdf, default);
        using var desistencia = new CancellationTokenSource();
        var desistido = _registro.ImprimirAsync("v3", "XP-80", 80, "Venda #3", Pdf, desistencia.Token);

        // Both cancellations happen while Lenta still holds the turn, so neither waiter reaches
        // the printer.
        _registro.Cancelar("v2");
        await desistencia.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => desistido);
        _impressoras.Porta.SetResult();
        await segurando;

        Assert.Equal(EstadoDoTrabalho.Cancelado, (await cancelado).Trabalho.Estado);
        // O reenvio de quem desistiu mostra a falha em vez de um recebido para sempre.
        var (reenviado, novo) = await _registro.ImprimirAsync("v3", "XP-80", 80, "Venda #3", Pdf, default);
        Assert.Equal((EstadoDoTrabalho.Falhou, false), (reenviado.Estado, novo));
        // Only Lenta's PDF was sent; v2 and v3 never were.
        Assert.Single(_impressoras.Enviados);
    }

    /// <summary>
    /// Every registry, the restarted one included, shares the fake printers and the data folder of
    /// the test.
    /// </summary>
    private RegistroDeTrabalhos Novo() => new(_impressoras, new ConfiguracaoDoAgente { PastaDeDados = _pasta },
        NullLogger<RegistroDeTrabalhos>.Instance, new RelogioQueCorre());

    /// <summary>
    /// Cada leitura anda 10 minutos: o acompanhamento de fundo vence o prazo antes de ler a fila,
    /// e só o teste relê.
    /// </summary>
    private sealed class RelogioQueCorre : TimeProvider
    {
        private readonly Lock _trava = new();
        private DateTimeOffset _agora = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow()
        {
            // The lock orders calls that can come from the background tracking and from the test,
            // and each call returns a time ten minutes after the previous one.
            lock (_trava) return _agora = _agora.AddMinutes(10);
        }
    }

    private sealed class ImpressorasDeTeste : IImpressoras
    {
        private static readonly ImpressoraLocal[] Instaladas =
        [
            new("XP-80", true, EstadoDaImpressora.Pronta, "pronta"),
            new("Vazia", false, EstadoDaImpressora.SemPapel, "sem papel"),
            new("Quebrada", false, EstadoDaImpressora.Pronta, "pronta"),
            new("Estranha", false, EstadoDaImpressora.Ocupada, "imprimindo"),
            new("Lenta", false, EstadoDaImpressora.Pronta, "pronta"),
        ];

        public List<(string Como, byte[] Dados)> Enviados { get; } = [];
        public TaskCompletionSource Porta { get; } = new();
        public Dictionary<string, LeituraDaFila> Fila { get; } = [];

        public IReadOnlyList<ImpressoraLocal> Listar() => Instaladas;

        /// <summary>
        /// The name is matched without regard to case, which is what lets "xp-80" find XP-80.
        /// </summary>
        public ImpressoraLocal? Encontrar(string nome) =>
            Instaladas.FirstOrDefault(i => string.Equals(i.Nome, nome, StringComparison.OrdinalIgnoreCase));

        public async Task<int> EnviarAsync(string impressora, string nomeDoDocumento, byte[] pdf, CancellationToken cancelamento)
        {
            // Lenta waits here until the test completes Porta.
            if (impressora == "Lenta") await Porta.Task;
            // Enviar either returns true or throws, so a send that comes back always reports 2
            // pages.
            return Enviar("pdf", impressora, pdf) ? 2 : 0;
        }

        public Task<EtiquetaEnviada> EnviarEtiquetaAsync(string impressora, string nomeDoDocumento, byte[] pdf, int copias, CancellationToken cancelamento)
        {
            Enviar($"etiqueta x{copias}", impressora, pdf);
            // Every label gets the same answer: the copies asked for, a 51.62 × 25 mm paper and a
            // warning.
            return Task.FromResult(new EtiquetaEnviada(copias, 51.62, 25, "papel trocado"));
        }

        public Task EnviarBrutoAsync(string impressora, string nomeDoDocumento, byte[] dados, CancellationToken cancelamento) =>
            Task.FromResult(Enviar("bruto", impressora, dados));

        public LeituraDaFila LerTrabalho(string impressora, string nomeDoDocumento) =>
            Fila.GetValueOrDefault(nomeDoDocumento) ?? new(SituacaoNaFila.NaFila, null!);

        /// <summary>
        /// Cancellation at the printer always succeeds here.
        /// </summary>
        public bool CancelarTrabalho(string impressora, string nomeDoDocumento) => true;

        private bool Enviar(string como, string impressora, byte[] dados)
        {
            // The send is recorded before the switch, so sends that throw are counted too.
            Enviados.Add((como, dados));
            return impressora switch
            {
                "Quebrada" => throw new FalhaDeImpressao("spooler_recusou", "o spooler recusou"),
                "Estranha" => throw new InvalidOperationException("driver"),
                _ => true,
            };
        }
    }
}
