using System.Diagnostics;
using System.Text.Json;
using PelraLia.Agent.Tef;
using PelraLia.Agent.Trabalhos;
using PelraLia.Hub.Agente;

namespace PelraLia.Agent.Hub;

/// <summary>O agente, ao vivo: o TEF e a impressão ligados aos canais da
/// conexão. Cada metade pode não estar ligada — então o que se pede dela é
/// recusado com a causa dita, e a outra segue (TEF sem impressora, ou o
/// contrário).</summary>
public sealed class AgenteEmProcesso(
    ModuloTef tef,
    RegistroDeTrabalhos impressao,
    ILogger<AgenteEmProcesso> log,
    TimeSpan? limiteDaImpressao = null,
    TimeSpan? esperaPelaRecuperacao = null) : IClienteDoAgente
{
    /// <summary>O tempo que o Conector espera pela impressora antes de dar a
    /// via como não saída.</summary>
    public static readonly TimeSpan LimitePadraoDaImpressao = TimeSpan.FromSeconds(30);

    /// <summary>O quanto a ordem de TEF espera acabar a recuperação que ocupa
    /// o TEF, antes de falhar em vez de só esperar.</summary>
    public static readonly TimeSpan EsperaPadraoPelaRecuperacao = TimeSpan.FromSeconds(20);

    private readonly ModuloTef _tef = tef;
    private readonly RegistroDeTrabalhos _impressao = impressao;
    private readonly ILogger<AgenteEmProcesso> _log = log;

    /// <summary>O tempo que o Conector espera pela impressora antes de dar a
    /// via como não saída.</summary>
    public TimeSpan LimiteDaImpressao { get; } = limiteDaImpressao ?? LimitePadraoDaImpressao;

    /// <summary>O quanto a ordem de TEF espera acabar a recuperação que ocupa
    /// o TEF, antes de falhar em vez de só esperar.</summary>
    public TimeSpan EsperaPelaRecuperacao { get; } = esperaPelaRecuperacao ?? EsperaPadraoPelaRecuperacao;

    /// <summary>
    /// Fails at once with device_unavailable when the TEF half is not connected, so a printer-only
    /// Conector refuses payment orders while printing still works.
    /// </summary>
    public async Task<OperacaoNoAgente> OrdenarTef(OrdemTef ordem, CancellationToken ct)
    {
        var executor = _tef.Executor ?? throw new RecusaDoAgente(
            "device_unavailable", _tef.Motivo ?? "o TEF não está ligado neste Conector");

        // Canal → componente: o envelope do pedido é o do próprio componente.
        var mensagem = ordem.ParaJson().Deserialize<DeviceTefOrder>(CanalHubAgente.Json)
            ?? throw new RecusaDoAgente(
                "validation_failed", "a ordem veio vazia");

        // O TEF pode estar a recuperar no instante em que a ordem chega — a
        // ordem espera o fim em passos curtos. Passado esse tempo, a ordem
        // falha como antes, não fica para sempre.
        var desde = Stopwatch.GetTimestamp();
        // Retries every 100 ms, but only while the refusal says the TEF is busy solely with
        // recovery and the elapsed time is under EsperaPelaRecuperacao; with the 20 s default that
        // is up to about 200 attempts.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Cancellation is checked before each attempt, so a cancelled order never reaches the
            // executor again after a busy refusal.
            try { return ParaOHub(executor.Ordenar(mensagem).Visao); }
            catch (RecusaDoTef r) when (r.OcupadoSoPelaRecuperacao
                                    && Stopwatch.GetElapsedTime(desde) < EsperaPelaRecuperacao)
            { await Task.Delay(TimeSpan.FromMilliseconds(100), ct); }
            catch (RecusaDoTef r) { throw new RecusaDoAgente(r.Codigo, r.Message); }
        }
    }

    /// <summary>
    /// Unlike OrdenarTef, a disconnected TEF here raises InvalidOperationException, not
    /// RecusaDoAgente; an unknown id yields null rather than an error.
    /// </summary>
    public Task<OperacaoNoAgente?> ConsultarTef(string deviceOperationId, CancellationToken ct)
    {
        var executor = _tef.Executor
            ?? throw new InvalidOperationException(_tef.Motivo ?? "o TEF não está ligado neste Conector");
        return Task.FromResult(executor.Obter(deviceOperationId) is { } operacao
            ? ParaOHub(CanalHubAgente.Ver(operacao)) : null);
    }

    /// <summary>
    /// Blocks until the TEF signals ready, so it can wait indefinitely unless the token is
    /// cancelled.
    /// </summary>
    public async Task<RecuperacaoDoAgente> RecuperarPendencias(CancellationToken ct)
    {
        // Espera o TEF ficar pronto antes de listar o que ficou sem ack.
        await _tef.Pronto.WaitAsync(ct);
        var executor = _tef.Executor
            ?? throw new InvalidOperationException(_tef.Motivo ?? "o TEF não está ligado neste Conector");
        // As operações ainda em aberto vão na primeira lista; as de estado
        // desconhecido, na segunda.
        var semAck = executor.SemAck();
        // Any other sem-ack state appears in neither list.
        return new RecuperacaoDoAgente(
            Recuperadas: [.. semAck.Where(v => v.State is
                DeviceOperationState.Prepared or DeviceOperationState.Started
                or DeviceOperationState.AwaitingCustomer).Select(v => v.DeviceOperationId)],
            Desconhecidas: [.. semAck.Where(v =>
                v.State == DeviceOperationState.Unknown).Select(v => v.DeviceOperationId)]);
    }

    /// <summary>
    /// Every outcome except a failed job counts as printed, including a conflict whose existing
    /// record cannot be found.
    /// </summary>
    public async Task<DesfechoDaImpressao> ImprimirTexto(ImpressaoDeTexto pedido, CancellationToken ct)
    {
        // Runs on the thread pool so that WaitAsync can enforce the time limit even if the
        // printing call blocks before it first awaits.
        var impressao = Enviar(pedido);
        try
        {
            // The timeout only stops the wait; the job already started keeps running and may still
            // print.
            var (trabalho, _) = await impressao.WaitAsync(LimiteDaImpressao, ct);
            // Chegou à impressora: o desfecho é o do que aconteceu — nunca o
            // pedido em abstrato.
            return trabalho.Estado == EstadoDoTrabalho.Falhou
                ? DesfechoDaImpressao.Falhou : DesfechoDaImpressao.Entregue;
        }
        catch (ConflitoDeTrabalho)
        {
            // Já foi enviado: o desfecho é o do registro que existe;
            // reimprimir seria duplicar.
            var existente = _impressao.Obter(pedido.TrabalhoId);
            // A null record also falls through to Entregue.
            return existente is { Estado: EstadoDoTrabalho.Falhou }
                ? DesfechoDaImpressao.Falhou : DesfechoDaImpressao.Entregue;
        }
        catch (TimeoutException)
        {
            // Não chegou em tempo: é como não saída.
            _log.LogWarning("via {Trabalho}: a impressora não recebeu em {Segundos} s; fica como não saída, e se reimprime",
                pedido.TrabalhoId, LimiteDaImpressao.TotalSeconds);
            return DesfechoDaImpressao.Falhou;
        }
    }

    /// <summary>
    /// The job id is the caller's TrabalhoId; sending the same id again raises ConflitoDeTrabalho
    /// instead of printing twice.
    /// </summary>
    private Task<(Trabalho, bool)> Enviar(ImpressaoDeTexto p) =>
        Task.Run(() => _impressao.ImprimirTextoAsync(
            p.TrabalhoId, p.Impressora, p.LarguraDoPapelMm, p.NomeDoDocumento, p.Texto, p.Cortar, CancellationToken.None));

    /// <summary>
    /// Converts by serializing with the channel's JSON options and reading the node back, so both
    /// sides share the same field names.
    /// </summary>
    internal static OperacaoNoAgente ParaOHub(DeviceOperationView vista) =>
        OperacaoNoAgente.DeJson(
            JsonSerializer.SerializeToNode(vista, CanalHubAgente.Json)!.AsObject());
}
