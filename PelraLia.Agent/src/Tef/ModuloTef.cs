using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PelraLia.Agent.Tef;

/// <summary>
/// O TEF do Conector: o provedor (o E1_Connect da Elgin, pela seção <c>tef</c> da configuração),
/// o journal do agente (<c>agente.db</c> na pasta de dados) e o executor.
///
/// <para>
/// Não liga na partida do Conector: o hub da loja chama <see cref="Ligar"/> depois de abrir o
/// journal dele, e espera <see cref="Pronto"/>. Ligado, o módulo confere o journal, faz o backup
/// do dia e tenta de novo a recuperação, no intervalo da manutenção do hub.
/// </para>
/// </summary>
public sealed class ModuloTef : IHostedService, IDisposable
{
    private readonly ConfiguracaoDoAgente _configuracao;
    private readonly ILoggerFactory _logs;
    private readonly ILogger _log;
    private readonly IProvedorDeTef? _provedorDeFora;
    private readonly IChaveDoJournal _chave;
    private readonly TimeProvider _relogio;
    private readonly Lock _trava = new();
    private readonly CancellationTokenSource _parada = new();

    private TaskCompletionSource _pronto = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _ligacao;
    private Task? _manutencao;
    private volatile ExecutorDeTef? _executor;
    private JournalTecnico? _journal;
    private ElginTefWeb? _elgin;
    private volatile string? _motivo = "o TEF só liga no computador pareado como o hub da loja";

    public ModuloTef(ConfiguracaoDoAgente configuracao, ILoggerFactory logs, IProvedorDeTef? provedor = null,
        IChaveDoJournal? chave = null, TimeProvider? relogio = null)
    {
        _configuracao = configuracao;
        _logs = logs;
        _log = logs.CreateLogger<ModuloTef>();
        _provedorDeFora = provedor;
        _chave = chave ?? new ChaveDoJournalPelaDpapi();
        _relogio = relogio ?? TimeProvider.System;
    }

    /// <summary>
    /// Completes when the last <see cref="Ligar"/> has finished, on or off; it never faults. Before
    /// the first call it stays pending until the Conector stops.
    /// </summary>
    public Task Pronto
    {
        get { lock (_trava) return _pronto.Task; }
    }

    /// <summary>O executor, só com o TEF ligado e a recuperação da partida feita.</summary>
    public ExecutorDeTef? Executor => _executor;

    /// <summary>Por que o TEF não está ligado; <c>null</c> ligado.</summary>
    public string? Motivo => _motivo;

    /// <summary>O provedor deste Conector, ligado ou não; <c>null</c> sem provedor configurado.</summary>
    public string? NomeDoProvedor =>
        _provedorDeFora?.Nome ?? (_configuracao.Tef is not null ? ElginTefWeb.NomeDoProvedor : null);

    /// <summary>
    /// O aviso do GERENCIADOR da Elgin para o painel, só com o E1_Connect ligado. The file is read
    /// on every call, so the warning goes away as soon as the option is turned on.
    /// </summary>
    public string? AvisoDoGerenciador() =>
        _executor?.Provedor == ElginTefWeb.NomeDoProvedor ? GerenciadorDaElgin.Conferir(GerenciadorDaElgin.ArquivoPadrao) : null;

    /// <summary>
    /// Liga o TEF em segundo plano. Ligado ou ligando, não faz nada; desligado por falha, tenta de
    /// novo (o hub chama outra vez depois de um novo pareamento).
    /// </summary>
    public void Ligar()
    {
        lock (_trava)
        {
            if (_parada.IsCancellationRequested) return;
            if (_ligacao is not null && (!_ligacao.IsCompleted || _executor is not null)) return;
            // A finished failed attempt leaves Pronto completed; the new attempt gets a new one.
            if (_pronto.Task.IsCompleted) _pronto = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _motivo = "o TEF está ligando";
            var pronto = _pronto;
            _ligacao = Task.Run(() => LigarAsync(pronto));
        }
    }

    private async Task LigarAsync(TaskCompletionSource pronto)
    {
        var parada = _parada.Token;
        ElginTefWeb? elgin = null;
        JournalTecnico? journal = null;
        ExecutorDeTef? executor = null;
        try
        {
            IProvedorDeTef provedor;
            if (_provedorDeFora is not null) provedor = _provedorDeFora;
            else if (_configuracao.Tef is { } opcoes) provedor = elgin = new ElginTefWeb(opcoes, _logs.CreateLogger<ElginTefWeb>(), _relogio);
            else
            {
                _motivo = $"o TEF está desligado neste Conector: o {ConfiguracaoDoAgente.NomeDoArquivo} não tem a seção \"tef\"";
                _log.LogInformation("TEF: {Motivo}", _motivo);
                return;
            }

            journal = JournalTecnico.Abrir(_configuracao.PastaDeDados, _chave, _relogio, _logs.CreateLogger<JournalTecnico>());
            executor = new ExecutorDeTef(provedor, journal, _logs.CreateLogger<ExecutorDeTef>(), _relogio);
            await executor.IniciarAsync(parada);

            lock (_trava)
            {
                // Stopped during startup: what was opened here is closed below.
                parada.ThrowIfCancellationRequested();
                (_elgin, _journal, _executor) = (elgin, journal, executor);
                _motivo = null;
                _manutencao = Task.Run(() => ManterAsync(executor, journal, parada));
            }
        }
        catch (Exception erro)
        {
            executor?.Dispose();
            journal?.Dispose();
            elgin?.Dispose();
            if (parada.IsCancellationRequested) _motivo = "o Conector está fechando";
            else
            {
                _motivo = $"o TEF não ligou: {erro.Message}";
                _log.LogError(erro, "TEF: {Motivo}", _motivo);
            }
        }
        finally
        {
            pronto.TrySetResult();
        }
    }

    /// <summary>
    /// A manutenção do journal do agente: o <c>quick_check</c>, o backup do dia e a retenção, e
    /// a recuperação do que ficou sem desfecho. O journal reprovado na conferência desliga o TEF.
    /// </summary>
    private async Task ManterAsync(ExecutorDeTef executor, JournalTecnico journal, CancellationToken parada)
    {
        var intervalo = TimeSpan.FromMinutes(_configuracao.Hub.IntervaloDaManutencaoMinutos);
        while (!parada.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(intervalo, _relogio, parada);
                journal.ConferirIntegridade();
                journal.FazerBackupSeVencido();
                journal.ApagarVencidas();
                await executor.TentarRecuperarAsync(parada);
            }
            catch (OperationCanceledException) when (parada.IsCancellationRequested)
            {
                break;
            }
            catch (JournalIndisponivel indisponivel)
            {
                _log.LogError(indisponivel, "TEF: o journal reprovou na conferência periódica; o TEF desliga");
                ElginTefWeb? elgin;
                lock (_trava)
                {
                    if (_executor != executor) return;
                    elgin = _elgin;
                    (_executor, _journal, _elgin) = (null, null, null);
                    _motivo = $"o journal TEF reprovou na conferência periódica: {indisponivel.Message}";
                }
                executor.Dispose();
                journal.Dispose();
                elgin?.Dispose();
                return;
            }
            catch (Exception erro)
            {
                _log.LogWarning(erro, "TEF: a manutenção do journal falhou; tenta de novo na próxima volta");
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _parada.CancelAsync();
        Task[] tarefas;
        lock (_trava) tarefas = [.. new[] { _ligacao, _manutencao }.OfType<Task>()];
        // Both tasks catch their own errors; the wait is only bounded so a stuck provider call
        // does not hold the shutdown.
        try { await Task.WhenAll(tarefas).WaitAsync(TimeSpan.FromSeconds(10), cancellationToken); }
        catch (Exception excecao) when (excecao is OperationCanceledException or TimeoutException) { }
        Dispose();
    }

    /// <summary>Fecha o executor, o journal (solta a trava do <c>agente.db</c>) e o provedor.</summary>
    public void Dispose()
    {
        ExecutorDeTef? executor;
        JournalTecnico? journal;
        ElginTefWeb? elgin;
        lock (_trava)
        {
            _parada.Cancel();
            (executor, journal, elgin) = (_executor, _journal, _elgin);
            (_executor, _journal, _elgin) = (null, null, null);
            _motivo = "o Conector está fechando";
            // Whoever still waits for the TEF gets the answer: off.
            _pronto.TrySetResult();
        }
        executor?.Dispose();
        journal?.Dispose();
        elgin?.Dispose();
    }
}
