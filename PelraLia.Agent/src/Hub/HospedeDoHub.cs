using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelraLia.Agent.Tef;
using PelraLia.Agent.Trabalhos;
using PelraLia.Hub;
using PelraLia.Hub.Agente;
using PelraLia.Hub.ApiLocal;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Pareamento;
using PelraLia.Hub.Reconciliacao;
using PelraLia.Hub.Relogio;
using PelraLia.Hub.Sincronizacao;
using PelraLia.Hub.Tef;
using JournalIndisponivel = PelraLia.Hub.Journal.JournalIndisponivel;
using PedidoDeCancelamentoTef = PelraLia.Hub.Tef.PedidoDeCancelamentoTef;
using PedidoDeVendaTef = PelraLia.Hub.Tef.PedidoDeVendaTef;

namespace PelraLia.Agent.Hub;

/// <summary>
/// O hub da loja dentro do Conector: um IHostedService que abre o journal do hub, pareia este
/// computador com a nuvem, reconcilia o que ficou em andamento e mantém os laços de relato e de
/// manutenção. Subir o hub NÃO é condição para subir o Conector: a falha fica no motivo.
/// </summary>
public sealed class HospedeDoHub : IHostedService, IDisposable {
    /// <summary>O arquivo do journal do hub na pasta de dados do Conector.</summary>
    public const string NomeDoJournal = "hub.db";
    /// <summary>Prefixo da pasta em que o hub anterior é guardado na troca de pareamento.</summary>
    public const string PrefixoDaPastaDoAnterior = "hub-anterior-";

    private readonly ConfiguracaoDoAgente _configuracao;
    private readonly ModuloTef _tef;
    private readonly AgenteEmProcesso _agente;
    private readonly ILogger _log;
    private readonly TimeProvider _relogio;
    private readonly IProtetorDeChave _protetorDoJournal;
    private readonly IProtetorDeChave _protetorDaChave;
    private readonly HttpClient _http;
    private readonly INuvemDoPareamento _pareamento;
    private readonly NuvemObservada _nuvem;
    private readonly TokenTrocavel _token = new();
    private readonly CancellationTokenSource _parada = new();
    /// <summary>Partida e pareamento: um por vez.</summary>
    private readonly SemaphoreSlim _umaMudancaPorVez = new(1, 1);
    private volatile EstadoDoHubLocal _estado;
    private volatile string? _motivo;
    private volatile HubDaLoja? _hub;
    private volatile IdentidadeDoHub? _identidade;
    private CancellationTokenSource? _ciclo;
    private ChaveDoHub? _chave;
    private Task? _partida;
    private Task[] _lacos = [];
    private RelatorioDaReconciliacao? _ultimaPartida;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Task, byte> _execucoes = new();

    public HospedeDoHub(
        ConfiguracaoDoAgente configuracao, ModuloTef tef, RegistroDeTrabalhos impressao,
        ILoggerFactory logs, TimeProvider? relogio = null,
        IProtetorDeChave? protetorDoJournal = null, IProtetorDeChave? protetorDaChave = null, HttpMessageHandler? transporte = null) {
        _configuracao = configuracao;
        _tef = tef;
        _log = logs.CreateLogger<HospedeDoHub>();
        _relogio = relogio ?? TimeProvider.System;
        _agente = new AgenteEmProcesso(tef, impressao, logs.CreateLogger<AgenteEmProcesso>());
        _protetorDoJournal = protetorDoJournal ?? new ProtetorDpapi("PelraLia.Hub/journal-de-negocio/v1");
        _protetorDaChave = protetorDaChave ?? new ProtetorDpapi("PelraLia.Hub/chave-do-hub/v1");
        var hub = configuracao.Hub;
        _http = transporte is null ? new HttpClient() : new HttpClient(transporte, disposeHandler: false);
        // A configuração inválida NÃO impede o Conector de subir: o hub registra o motivo e fica parado.
        if (configuracao.ErroNoHub is null) {
            _http.Timeout = TimeSpan.FromSeconds(hub.TempoLimiteSegundos);
            _http.BaseAddress = hub.Endereco();
        }
        _pareamento = new NuvemDoPareamentoHttp(_http);
        _nuvem = new NuvemObservada(new NuvemDoHubHttp(_http));
        _motivo = configuracao.ErroNoHub;
    }

    public EstadoDoHubLocal Estado => _estado;

    public string? Motivo => _motivo;

    public IdentidadeDoHub? Identidade => _identidade;

    public HubDaLoja? Hub => _hub;

    public AgenteEmProcesso Agente => _agente;

    internal IReadOnlyList<Task> Lacos => _lacos;

    /// <summary>A partida em curso (ou já concluída); sem partida, uma tarefa completa.</summary>
    public Task Partida => _partida ?? Task.CompletedTask;

    public string PastaDeDados => _configuracao.PastaDeDados;

    public Task StartAsync(CancellationToken cancellationToken) {
        _partida = Task.Run(() => PartirAsync(_parada.Token));
        return Task.CompletedTask;
    }

    private async Task PartirAsync(CancellationToken parada) {
        // Startup holds the same lock as pairing, so a pairing request waits until the startup
        // opens or gives up on the journal.
        await _umaMudancaPorVez.WaitAsync(parada);
        try {
            // Um pareamento que pegou a trava antes já abriu e subiu o hub: não há o que partir.
            if (_hub is not null) return;
            // Sem journal não há nada a reconciliar: o journal nasce no pareamento, não na partida.
            var caminho = Path.Combine(_configuracao.PastaDeDados, NomeDoJournal);
            // No journal file means never paired: the state stays NaoPareado with no reason, and
            // nothing is created here.
            if (!File.Exists(caminho)) { _estado = EstadoDoHubLocal.NaoPareado; return; }
            await AbrirEPartirAsync(parada);
        } catch (OperationCanceledException) when (parada.IsCancellationRequested) {
            // Desligamento no meio da partida: o StopAsync desfaz o que subiu.
        } catch (Exception excecao) {
            _log.LogError(excecao, "hub da loja: a partida falhou");
            _motivo = $"a partida do hub falhou: {excecao.Message}";
        } finally {
            _umaMudancaPorVez.Release();
        }
    }

    /// <summary>Abre o journal, lê a identidade e, pareado, carrega a chave, liga o TEF, reconcilia o
    /// que ficou em andamento e sobe os laços de relato e de manutenção.</summary>
    private async Task AbrirEPartirAsync(CancellationToken parada) {
        // Invalid configuration leaves the state Recuperando, not NaoPareado, so the panel shows a
        // reason instead of offering pairing.
        if (_configuracao.ErroNoHub is { } erroDaConfiguracao) {
            _estado = EstadoDoHubLocal.Recuperando;
            _motivo = $"o hub da loja não liga: {erroDaConfiguracao}";
            _log.LogError("hub da loja: {Motivo}", _motivo);
            return;
        }
        _estado = EstadoDoHubLocal.Recuperando;
        _motivo = "conferindo o que ficou em andamento";
        HubDaLoja hub;
        try {
            hub = HubDaLoja.Abrir(new OpcoesDoJournal {
                Pasta = _configuracao.PastaDeDados, NomeDoArquivo = NomeDoJournal,
                Protetor = _protetorDoJournal, Relogio = _relogio,
            }, _agente, _nuvem, _token);
        } catch (Exception excecao) when (excecao is not OutOfMemoryException) {
            _motivo = excecao is JournalIndisponivel
                ? $"o journal do hub não abriu: {excecao.Message}"
                : $"o journal do hub não abriu ({excecao.GetType().Name}: {excecao.Message})";
            _log.LogError(excecao, "hub da loja: {Motivo}", _motivo);
            return;
        }

        IdentidadeDoHub? identidade;
        try {
            identidade = await RepositorioDaIdentidade.Ler(hub.Journal);
        } catch {
            // The journal just opened is closed before the failure goes up, so pairing can move it.
            hub.Dispose();
            throw;
        }
        // A journal with no identity is treated as unpaired: the handle is closed and the state
        // returns to NaoPareado.
        if (identidade is null) {
            hub.Dispose();
            _estado = EstadoDoHubLocal.NaoPareado;
            _motivo = null;
            return;
        }
        try {
            // A restart after re-pairing replaces the key, so the old one is disposed first.
            _chave?.Dispose();
            _chave = ChaveDoHub.Carregar(_configuracao.PastaDeDados, _protetorDaChave);
        } catch (Exception excecao) when (excecao is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException) {
            // A chave só abre para o usuário que pareou; sem ela o hub segue sem token para a nuvem.
            _chave = null;
            _log.LogError(excecao, "hub da loja: a chave privada não abre com este usuário do Windows");
        } catch {
            hub.Dispose();
            throw;
        }
        // Without a key the token holder is set to null, so reports fail with TokenIndisponivel
        // while the hub still serves local TEF.
        _token.Atual = _chave is null ? null
            : new TokenDoHub(_pareamento, _chave, identidade.HubId, _relogio) {
                AoOuvirANuvem = hub.Relogio.Registrar,
            };
        hub.Tef.ImprimirViaTardia = _configuracao.Hub.ImprimirViaTardia;
        _identidade = identidade;
        _hub = hub;
        // The cloud observation from the previous hub does not carry over to this one.
        _nuvem.Limpar();
        var ciclo = CancellationTokenSource.CreateLinkedTokenSource(parada);
        _ciclo = ciclo;
        _tef.Ligar();
        // Reconciliation needs the TEF module ready, so it waits, and shutdown can cancel that
        // wait.
        await _tef.Pronto.WaitAsync(ciclo.Token);
        var (relatorio, sincronizacao) = await hub.Partir(ciclo.Token);
        _ultimaPartida = relatorio;
        // The TEF executor is bound to the hub only after reconciliation, so no new result arrives
        // while pending attempts are being closed.
        _tef.Executor?.ConectarHub(new ReceptorDoHub(hub.Tef));
        _lacos = [sincronizacao, Task.Run(() => RelatarAsync(ciclo.Token)), Task.Run(() => ManterAsync(ciclo.Token))];
        // The state is set last, after the loops exist; ExigirHubPronto accepts requests only in
        // Pronto with a cycle set.
        _estado = identidade.Revogado ? EstadoDoHubLocal.Revogado : EstadoDoHubLocal.Pronto;
        _motivo = _chave is null
            ? "a chave do hub não abre com este usuário do Windows: revogue o hub na gestão e pareie de novo"
            : identidade.Revogado ? "a gestão revogou este hub da loja" : null;
        _log.LogInformation(
            "hub da loja {Hub} da loja {Loja} pronto: {Fechadas} tentativa(s) fechada(s) na reconciliação, {Reenviados} comando(s) reenviado(s), agente {Agente}",
            identidade.HubId, identidade.LojaId, relatorio.Fechadas.Count, relatorio.ComandosReenviados,
            relatorio.AgenteRespondeu ? "respondeu" : "sem resposta");
    }

    /// <summary>Pareia este Conector com o código que a gestão mostra: guarda o hub anterior (se houver)
    /// numa pasta à parte, grava a chave nova, semeia o journal com a identidade recebida e sobe o hub.</summary>
    public async Task ParearAsync(string digitado, CancellationToken ct = default) {
        var codigo = NormalizarCodigo(digitado) ?? throw new FalhaNoPareamento(
            "O código tem 8 letras e números, como K7QM-3XRA. Confira na tela da gestão e digite de novo.");
        if (_configuracao.ErroNoHub is { } erroDaConfiguracao) throw new FalhaNoPareamento(
            $"O hub da loja não liga neste Conector: {erroDaConfiguracao}");
        using var ciclo = CancellationTokenSource.CreateLinkedTokenSource(ct, _parada.Token);
        await _umaMudancaPorVez.WaitAsync(ciclo.Token);
        try {
            // A revoked identity still counts as mounted, yet may pair again; only a live,
            // unrevoked hub blocks a new pairing.
            if (_hub is not null && _identidade is { Revogado: false } existente) throw new FalhaNoPareamento(
                $"Este computador já é o hub da loja {existente.NomeDaLoja ?? existente.LojaId}. Para parear de novo, revogue-o antes na gestão (Configurações ▸ Hub da loja).");
            using var nova = ChaveDoHub.Gerar();
            IdentidadeRecebida recebida;
            try {
                recebida = await _pareamento.Parear(new PedidoDePareamento(
                    codigo, nova.ChavePublica, NomeDoComputador(), Versao.Numero, Protocolo.Versao), ciclo.Token);
            } catch (RecusaDaNuvem recusa) {
                // Só a recusa com resposta diz que a nuvem está no ar.
                _nuvem.Anotar(!recusa.SemResposta);
                throw new FalhaNoPareamento(FraseDaRecusa(recusa), recusa);
            }
            _nuvem.Anotar(true);
            // A pasta do anterior é escolhida ANTES de derrubar o hub antigo.
            var destino = NomeDaPastaDoAnterior();
            LevantamentoDoHubAnterior? doHubAnterior = null;
            // O journal anterior é lido enquanto ainda está aberto, antes do desmonte.
            await DesligarAsync(async antigo => doHubAnterior = await RepositorioDoHubAnterior.Levantar(antigo.Journal, destino));
            // Null here means either no hub was mounted or the reading failed; then the file on
            // disk is opened directly. A null result from that means the journal did not open.
            doHubAnterior ??= await LevantarOQueNaoAbriuAsync(destino);
            // Files are moved only after the old hub is closed, since the open journal holds the
            // file; the key is written only after the move, or it would be moved away too.
            var guardouODoAnterior = GuardarOAnterior(destino);
            nova.Gravar(_configuracao.PastaDeDados, _protetorDaChave);
            using (var journal = JournalDeNegocio.Abrir(new OpcoesDoJournal {
                Pasta = _configuracao.PastaDeDados, NomeDoArquivo = NomeDoJournal,
                Protetor = _protetorDoJournal, Relogio = _relogio,
            })) {
                await RepositorioDaIdentidade.Gravar(journal, new IdentidadeDoHub {
                    HubId = recebida.HubId, TenantId = recebida.TenantId, LojaId = recebida.LojaId,
                    NomeDaLoja = recebida.NomeDaLoja, FusoDaLoja = recebida.FusoDaLoja, PareadoEm = recebida.PareadoEm,
                });
                // The previous hub is recorded when the old journal could not be read (null) or
                // when it had anything of its own; an empty survey from a missing file records
                // nothing.
                if (guardouODoAnterior && (doHubAnterior is null || doHubAnterior.HubId is not null || doHubAnterior.Antecessores.Count > 0 || doHubAnterior.Registros.Count > 0)) {
                    await RepositorioDoHubAnterior.Gravar(journal,
                        new HubAnterior(destino, doHubAnterior?.HubId, doHubAnterior is not null, _relogio.GetUtcNow()),
                        doHubAnterior);
                    _log.LogWarning(
                        "hub da loja: do hub anterior {Hub}, {Quantos} registro(s) ficaram para conferir na gestão; o journal dele está em {Pasta}",
                        doHubAnterior?.HubId ?? "(o journal não abriu)", doHubAnterior?.Registros.Count ?? 0, destino);
                }
            }
            _log.LogInformation("hub da loja: pareado como {Hub}, loja {Loja} ({Nome}), tenant {Tenant}",
                recebida.HubId, recebida.LojaId, recebida.NomeDaLoja, recebida.TenantId);
            // This uses the stop token rather than the linked one: the caller cancelling after
            // pairing succeeded must not leave a paired but unstarted hub.
            await AbrirEPartirAsync(_parada.Token);
            // AbrirEPartirAsync does not throw on a failed open; it leaves _hub null and the
            // reason in _motivo, so that is what is checked here.
            if (_hub is null) throw new FalhaNoPareamento($"O pareamento foi feito, mas o hub não subiu: {_motivo}");
        } finally {
            _umaMudancaPorVez.Release();
        }
    }

    /// <summary>O código de pareamento normalizado: 8 letras e dígitos, com hífen e espaços tolerados;
    /// null se for outra coisa.</summary>
    public static string? NormalizarCodigo(string? digitado) {
        if (digitado is null) return null;
        // Whitespace and hyphens are dropped before the length check, so "k7qm-3xra" and "K7QM
        // 3XRA" both become "K7QM3XRA".
        var codigo = new string([.. digitado.Where(c => !char.IsWhiteSpace(c) && c is not '-')]).ToUpperInvariant();
        // The length must be exactly 8 and every character must be in this alphabet; anything else
        // gives null.
        return codigo.Length is 8 && codigo.All("ABCDEFGHJKMNPQRSTUVWXYZ23456789".Contains) ? codigo : null;
    }

    /// <summary>A frase para o código com que a nuvem recusou o pareamento.</summary>
    private static string FraseDaRecusa(RecusaDaNuvem excecao) => excecao.Codigo switch {
        "pairing_code_invalid" => "Código inválido, vencido ou já usado. Gere outro na gestão (Configurações ▸ Hub da loja) — ele vale 10 minutos.",
        "store_has_active_hub" => "Esta loja já tem um hub da loja ativo. Revogue-o na gestão antes de parear este computador.",
        "cloud_unreachable" => $"Sem conversa com o PelraLia ({excecao.Message}). Confira a internet deste computador e tente de novo.",
        "rate_limited" => "O PelraLia pediu um tempo: espere um minuto e tente de novo.",
        _ => $"O PelraLia recusou o pareamento ({excecao.Codigo}): {excecao.Message}",
    };

    private static string NomeDoComputador() {
        // O nome que a gestão exibe ao revogar.
        var nome = Environment.MachineName.Trim();
        if (nome.Length == 0) nome = "computador";
        // The name is capped at 128 characters, and an empty name becomes "computador".
        return nome.Length <= 128 ? nome : nome[..128];
    }

    /// <summary>Nome da pasta do anterior, com a data e a hora em UTC e um sufixo numérico quando a
    /// pasta já existe.</summary>
    private string NomeDaPastaDoAnterior() {
        var instante = _relogio.GetUtcNow().UtcDateTime;
        var nome = PrefixoDaPastaDoAnterior + instante.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var escolhido = nome;
        // The suffix starts at 2: the first clash on "hub-anterior-20240101T120000Z" tries "…Z-2",
        // then "…Z-3", always built from the base name.
        for (var sufixo = 2; Directory.Exists(Path.Combine(_configuracao.PastaDeDados, escolhido)); sufixo++)
            escolhido = $"{nome}-{sufixo}";
        return escolhido;
    }

    /// <summary>Move o journal (com os sufixos -wal/-shm), a chave dele, a chave privada do hub e a pasta
    /// de backups para uma pasta que a próxima partida não pega. Nada é apagado.</summary>
    private bool GuardarOAnterior(string nome) {
        var pasta = _configuracao.PastaDeDados;
        var arquivos = new[] { NomeDoJournal, $"{NomeDoJournal}-wal", $"{NomeDoJournal}-shm",
                               $"{NomeDoJournal}.chave", ChaveDoHub.NomeDoArquivo }
            .Select(n => Path.Combine(pasta, n)).Where(File.Exists).ToList();
        var backups = Path.Combine(pasta, "backups");
        // With nothing to move, no folder is created and false is returned, so no previous hub is
        // recorded.
        if (arquivos.Count is 0 && !Directory.Exists(backups)) return false;
        var destino = Path.Combine(pasta, nome);
        Directory.CreateDirectory(destino);
        foreach (var arquivo in arquivos) File.Move(arquivo, Path.Combine(destino, Path.GetFileName(arquivo)));
        if (Directory.Exists(backups)) Directory.Move(backups, Path.Combine(destino, "backups"));
        _log.LogWarning("hub da loja: o hub anterior foi guardado em {Destino}, para o suporte", destino);
        return true;
    }

    /// <summary>Levanta o que o journal anterior guarda quando ele não estava montado. Falha não aborta
    /// o pareamento: o arquivo segue guardado.</summary>
    private async Task<LevantamentoDoHubAnterior?> LevantarOQueNaoAbriuAsync(string destino) {
        var antigo = Path.Combine(_configuracao.PastaDeDados, NomeDoJournal);
        // A missing file gives an empty, non-null survey, which the caller counts as nothing to
        // record.
        if (!File.Exists(antigo)) return new LevantamentoDoHubAnterior(null, [], []);
        try {
            using var journal = JournalDeNegocio.Abrir(new OpcoesDoJournal {
                Pasta = _configuracao.PastaDeDados, NomeDoArquivo = NomeDoJournal, Protetor = _protetorDoJournal, Relogio = _relogio,
            });
            return await RepositorioDoHubAnterior.Levantar(journal, destino);
        } catch (Exception excecao) when (excecao is not OutOfMemoryException) {
            _log.LogError(excecao, "hub da loja: o journal do hub anterior não abriu na troca; ele fica guardado para o suporte");
            return null;
        }
    }

    /// <summary>Recebe um pedido de venda ou de cancelamento de TEF, dispara a execução no agente quando
    /// a tentativa pede e devolve a operação vista pela API local e se o pedido é novo.</summary>
    public async Task<(JsonObject Operacao, bool Novo)> PedirAsync(object pedido) {
        var hub = ExigirHubPronto();
        // ExigirHubPronto guarantees _ciclo is not null here.
        var ct = _ciclo!.Token;
        await ExigirDispositivoAsync(ct);
        var aceite = pedido switch {
            PedidoDeVendaTef venda => await hub.Tef.PedirVenda(venda, ct),
            PedidoDeCancelamentoTef cancelamento => await hub.Tef.PedirCancelamento(cancelamento, ct),
            _ => throw new ArgumentException("pedido de TEF desconhecido", nameof(pedido)),
        };
        // Only a newly accepted attempt is sent to the agent; a repeated or already moved request
        // is not run twice.
        if (aceite.Tentativa.Estado == EstadoDaTentativa.Started) Executar(hub, aceite.Tentativa.OperationId, ct);
        // The attempt is read again because execution may already have changed it after
        // acceptance.
        var tentativa = await hub.Tef.Obter(aceite.Tentativa.OperationId);
        // Novo is true when the request was not a repeat of one already journaled.
        return (await VerAsync(hub, tentativa!), !aceite.Repetido);
    }

    /// <summary>Uma operação do journal do hub; null sem hub ou sem a operação.</summary>
    public async Task<JsonObject?> OperacaoAsync(string operationId) {
        if (_hub is not { } hub) return null;
        var tentativa = await hub.Tef.Obter(operationId);
        return tentativa is not null ? await VerAsync(hub, tentativa) : null;
    }

    /// <summary>As operações em aberto de um caixa.</summary>
    public async Task<JsonObject> EmAbertoAsync(string terminalId) {
        if (_hub is not { } hub) return ApiLocalDoHub.Lista(Array.Empty<JsonObject>());
        var tentativas = await hub.Tef.ListarDoCaixa(terminalId, 100);
        var sync = await ApiLocalDoHub.UltimosComandos(hub.Journal, tentativas.Select(t => t.OperationId).ToList());
        return ApiLocalDoHub.Lista(tentativas
            .Where(t => ApiLocalDoHub.EmAberto(t, sync.GetValueOrDefault(t.OperationId)))
            .Select(t => ApiLocalDoHub.Operacao(t, sync.GetValueOrDefault(t.OperationId))));
    }

    /// <summary>Resolve uma tentativa de desfecho desconhecido; só com o hub pronto ou revogado.</summary>
    public async Task<JsonObject> ResolverAsync(DecisaoSobreDesconhecido decisao) {
        // Resolving is allowed while revoked too, so unknown outcomes can still be closed after
        // revocation.
        if (_hub is not { } hub || _estado is not (EstadoDoHubLocal.Pronto or EstadoDoHubLocal.Revogado))
            throw new HubIndisponivel(ApiLocalDoHub.Indisponivel([MotivoDoEstado()]), FraseDoEstado());
        var tentativa = await hub.Tef.ResolverDesconhecido(decisao, _ciclo!.Token);
        return await VerAsync(hub, tentativa);
    }

    /// <summary>O estado do hub como a API local o mostra.</summary>
    public async Task<JsonObject> EstadoLocalAsync() => ApiLocalDoHub.Estado(await SituacaoAsync());

    /// <summary>O resumo do hub para o painel do Conector.</summary>
    public async Task<ResumoDoHub> ResumoAsync() {
        var (situacao, doHubAnterior, ilegiveis) = await SituacaoComOAnteriorAsync();
        // An unavailable lock means a startup or pairing is running, so pairing is not offered
        // meanwhile.
        var podeParear = _configuracao.ErroNoHub is null && _umaMudancaPorVez.CurrentCount > 0
            && (_hub is null || _identidade is { Revogado: true });
        IReadOnlyList<TentativaTef> aConferir = Array.Empty<TentativaTef>();
        if (_hub is { } hub && situacao.Pendencias is { TentativasDesconhecidas: > 0 }) {
            try { aConferir = await ApiLocalDoHub.TefsAConferir(hub.Journal); }
            catch (ObjectDisposedException) { } // o hub acabou de fechar
        }
        return new ResumoDoHub(situacao.Estado, situacao.Identidade, _motivo, situacao.Motivos, situacao.Pendencias, _ultimaPartida, podeParear) {
            AConferir = aConferir, DoHubAnterior = doHubAnterior, AnterioresIlegiveis = ilegiveis, AvisoDoTef = _tef.AvisoDoGerenciador(),
        };
    }

    private async Task<SituacaoDoHubLocal> SituacaoAsync() => (await SituacaoComOAnteriorAsync()).Situacao;

    /// <summary>Os registros do hub anterior, juntando o que o journal guarda e o que o agente lembra
    /// (o do agente entra ao lado do do hub), e as pastas de anteriores cujo journal não foi lido.</summary>
    private async Task<(IReadOnlyList<RegistroDoHubAnteriorNoConector> Registros, IReadOnlyList<string> Ilegiveis)> DoHubAnteriorAsync(HubDaLoja? hub) {
        IReadOnlyList<RegistroDoHubAnterior> doJournal = Array.Empty<RegistroDoHubAnterior>();
        IReadOnlyList<string> ilegiveis = Array.Empty<string>();
        if (hub is not null) {
            try {
                var (anteriores, registrosDoJournal) = await RepositorioDoHubAnterior.Ler(hub.Journal);
                doJournal = registrosDoJournal;
                ilegiveis = anteriores.Where(h => !h.JournalLido).Select(h => h.Pasta).ToList();
            } catch (ObjectDisposedException) { } // o hub acabou de fechar o journal
        }
        var registros = new Dictionary<string, RegistroDoHubAnteriorNoConector>(StringComparer.Ordinal);
        try {
            var executor = _tef.Executor;
            foreach (var registro in doJournal)
                registros[registro.OperationId] = new RegistroDoHubAnteriorNoConector {
                    OperationId = registro.OperationId, Valor = registro.Valor, Quando = registro.CriadaEm,
                    NoHub = registro, NoAgente = executor?.ObterPorOperacao(registro.OperationId),
                };
            // The agent's record overrides the journal's under the same OperationId, joining both;
            // the agent-only ones take the result's value, or the requested value without a
            // result.
            foreach (var antes in executor?.DoHubAnterior() ?? Array.Empty<OperacaoTef>())
                registros[antes.OperationId] = registros.TryGetValue(antes.OperationId, out var naHub)
                    ? naHub with { NoAgente = antes }
                    : new RegistroDoHubAnteriorNoConector {
                        OperationId = antes.OperationId, Valor = antes.Resultado?.Valor ?? antes.Parametros.Valor,
                        Quando = antes.CriadaEm, NoAgente = antes,
                    };
        } catch (ObjectDisposedException) { } // módulo de TEF acabando de fechar
        // Results are sorted by time so journal and agent records interleave.
        return (registros.Values.OrderBy(r => r.Quando).ToList(), ilegiveis);
    }

    /// <summary>A situação do hub como a API local a mostra, com os registros do hub anterior.</summary>
    private async Task<(SituacaoDoHubLocal Situacao, IReadOnlyList<RegistroDoHubAnteriorNoConector> DoHubAnterior, IReadOnlyList<string> Ilegiveis)> SituacaoComOAnteriorAsync() {
        var hub = _hub;
        PendenciasDoHub? pendencias = null;
        if (hub is not null) {
            try {
                pendencias = await hub.Pendencias();
                // The identity is read again on each check so a revocation written by the report
                // loop shows here.
                if (await RepositorioDaIdentidade.Ler(hub.Journal) is { } identidade) {
                    _identidade = identidade;
                    if (identidade.Revogado && _estado == EstadoDoHubLocal.Pronto)
                        _estado = EstadoDoHubLocal.Revogado;
                }
            } catch (ObjectDisposedException) {
                hub = null; // desligamento no meio da leitura
            }
        }
        var estado = _estado;
        var tef = _tef.Executor;
        // O que está montado conta o provedor da configuração mesmo com o TEF ausente.
        var montado = estado is not EstadoDoHubLocal.NaoPareado;
        // Provider fallback: with no executor, the configured name shows when mounted or
        // configured; it reports DOWN, and only a missing name gives UNKNOWN.
        var provedor = tef?.Provedor ?? (montado || _configuracao.Tef is not null ? _tef.NomeDoProvedor : null);
        var provedorSituacao = tef is null ? (provedor is null ? "UNKNOWN" : "DOWN")
            : tef.SituacaoDoProvedor switch {
                SituacaoDoProvedorTef.NoAr => "UP",
                SituacaoDoProvedorTef.ForaDoAr => "DOWN",
                _ => "UNKNOWN",
            };
        var (doArquivo, ilegiveis) = await DoHubAnteriorAsync(hub);
        var situacao = new SituacaoDoHubLocal {
            Estado = estado,
            Identidade = montado ? _identidade : null,
            VersaoDoConector = Versao.Numero,
            ProtocoloMinimo = 1,
            Desvio = hub?.Relogio.Desvio,
            DesvioMedidoEm = hub?.Relogio.MedidoEm,
            Provedor = provedor,
            SituacaoDoProvedor = provedorSituacao,
            Pendencias = pendencias,
            Motivos = ApiLocalDoHub.Motivos(estado, tef is not null, provedorSituacao,
                hub?.Relogio.Situacao ?? SituacaoDoRelogio.SemMedida, pendencias,
                hub?.Sincronizador.Parada, _nuvem.UltimaFalhou),
            HubAnterior = new SituacaoDoHubAnterior(doArquivo.Count, ilegiveis.Count > 0),
        };
        return (situacao, doArquivo, ilegiveis);
    }

    private HubDaLoja ExigirHubPronto() {
        if (_hub is { } hub && _estado == EstadoDoHubLocal.Pronto && _ciclo is not null) return hub;
        throw new HubIndisponivel(ApiLocalDoHub.Indisponivel([MotivoDoEstado()]), FraseDoEstado());
    }

    /// <summary>Exige o TEF ligado e no ar; fora do ar, sonda uma vez antes de recusar.</summary>
    private async Task ExigirDispositivoAsync(CancellationToken ct) {
        var executor = _tef.Executor;
        // A provider marked down gets one probe before refusing, so a recovered device does not
        // wait for the next report.
        if (executor is not null && executor.SituacaoDoProvedor == SituacaoDoProvedorTef.ForaDoAr)
            await executor.SondarAsync(ct);
        if (executor is null || executor.SituacaoDoProvedor == SituacaoDoProvedorTef.ForaDoAr)
            throw new HubIndisponivel(ApiLocalDoHub.Indisponivel([MotivoDeTefIndisponivel.DispositivoFora]), executor is null
                ? $"o TEF não está ligado neste computador: {_tef.Motivo}"
                : "o TEF (E1_Connect da Elgin) não responde neste computador: abra o Elgin TEF Hub e tente de novo");
    }

    private MotivoDeTefIndisponivel MotivoDoEstado() => _estado switch {
        EstadoDoHubLocal.NaoPareado => MotivoDeTefIndisponivel.NaoPareado,
        EstadoDoHubLocal.Revogado => MotivoDeTefIndisponivel.Revogado,
        _ => MotivoDeTefIndisponivel.Recuperando,
    };

    private string FraseDoEstado() => _estado switch {
        EstadoDoHubLocal.NaoPareado => "este computador não é o hub da loja: pareie-o no painel do ZaldaNia",
        EstadoDoHubLocal.Revogado => "a gestão revogou este hub da loja: nenhum TEF novo por aqui",
        _ => _motivo is { } motivo ? $"o hub da loja ainda não está pronto: {motivo}" : "o hub da loja ainda não está pronto",
    };

    private async Task<JsonObject> VerAsync(HubDaLoja hub, TentativaTef tentativa) {
        var sync = await ApiLocalDoHub.UltimosComandos(hub.Journal, [tentativa.OperationId]);
        return ApiLocalDoHub.Operacao(tentativa, sync.GetValueOrDefault(tentativa.OperationId));
    }

    /// <summary>Executa a operação no agente em segundo plano; o desligamento espera estas execuções.</summary>
    private void Executar(HubDaLoja hub, string operationId, CancellationToken ciclo) {
        Task? tarefa = null;
        tarefa = Task.Run(async () => {
            try {
                await hub.Tef.ExecutarNoAgente(operationId, ciclo);
            } catch (Exception excecao) when (excecao is OperationCanceledException or ObjectDisposedException) {
                // Desligamento no meio da execução: a tentativa segue no journal.
            } catch (Exception excecao) {
                _log.LogError(excecao, "hub da loja: a operação {Operacao} não chegou ao agente", operationId);
            } finally {
                // The task variable is null only if the body runs before the assignment; removal
                // then falls to the check after TryAdd.
                if (tarefa is not null) _execucoes.TryRemove(tarefa, out _);
            }
        });
        // Tarefa que já terminou nem entra na conta.
        _execucoes.TryAdd(tarefa, 0);
        // Task.Run may finish before it is added: without this check a finished task would stay in
        // the set forever and the shutdown would wait on it for nothing.
        if (tarefa.IsCompleted) _execucoes.TryRemove(tarefa, out _);
    }

    /// <summary>O relato periódico da situação do hub à nuvem.</summary>
    private async Task RelatarAsync(CancellationToken ct) {
        var intervalo = TimeSpan.FromSeconds(_configuracao.Hub.IntervaloDoRelatoSegundos);
        while (!ct.IsCancellationRequested) {
            try {
                await RelatarUmaVezAsync(ct);
                // The delay uses the injected clock so tests can advance time.
                await Task.Delay(intervalo, _relogio, ct);
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                break;
            } catch (Exception excecao) {
                _log.LogWarning(excecao, "hub da loja: o relato falhou; tenta de novo na próxima volta");
                try { await Task.Delay(intervalo, _relogio, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>Um relato: versão, relógio, saúde do TEF e as pendências do hub. Sem identidade ativa
    /// não há o que relatar.</summary>
    /// <param name="ct">Cancelamento do desligamento.</param>
    public async Task RelatarUmaVezAsync(CancellationToken ct = default) {
        if (_hub is not { } hub || _identidade is not { Revogado: false }) return;
        // The probe refreshes the TEF state before it is reported.
        await (_tef.Executor?.SondarAsync(ct) ?? Task.CompletedTask);
        string token;
        try {
            token = await _token.Obter(ct);
        } catch (TokenIndisponivel indisponivel) {
            await AnotarRecusaAsync(hub, indisponivel.Codigo);
            return;
        }
        var situacao = await SituacaoAsync();
        var relatorio = new JsonObject {
            ["reportedAt"] = Tempo.Utc(_relogio.GetUtcNow()),
            ["conectorVersion"] = situacao.VersaoDoConector,
            ["protocolVersion"] = Protocolo.Versao,
            ["clock"] = new JsonObject { ["skewMs"] = situacao.Desvio is { } d ? -(long)Math.Round(d.TotalMilliseconds) : null,
                ["measuredAt"] = situacao.DesvioMedidoEm is { } m ? Tempo.Utc(m) : null },
            ["tefDevice"] = new JsonObject { ["provider"] = situacao.Provedor, ["state"] = situacao.SituacaoDoProvedor },
            ["recovering"] = situacao.Estado == EstadoDoHubLocal.Recuperando,
            ["pending"] = (situacao.Pendencias ?? new PendenciasDoHub(0, 0, 0, null)).ParaJson(),
        };
        try {
            var enviado = _relogio.GetUtcNow();
            var resposta = await _pareamento.Relatar(relatorio, token, ct);
            // The send and receive times bound the round trip, so the clock can measure skew from
            // the reply.
            hub.Relogio.Registrar(resposta, enviado, _relogio.GetUtcNow());
            _nuvem.Anotar(true);
        } catch (RecusaDaNuvem recusa) {
            // An invalid token is dropped so the next round asks for a new one.
            if (recusa.Codigo == "hub_token_invalid") _token.Invalidar();
            await AnotarRecusaAsync(hub, recusa.Codigo);
        }
    }

    /// <summary>A recusa da nuvem: <c>hub_revoked</c> marca a revogação no journal; qualquer outro código
    /// só anota se a nuvem respondeu.</summary>
    private async Task AnotarRecusaAsync(HubDaLoja hub, string? codigo) {
        if (codigo == "hub_revoked") {
            await RepositorioDaIdentidade.MarcarRevogado(hub.Journal, _relogio.GetUtcNow());
            _identidade = await RepositorioDaIdentidade.Ler(hub.Journal);
            _estado = EstadoDoHubLocal.Revogado;
            _motivo = "a gestão revogou este hub da loja";
            _nuvem.Anotar(true);
            _log.LogWarning("hub da loja: a nuvem diz que este hub foi revogado; nenhum TEF novo por aqui");
        } else _nuvem.Anotar(codigo != "cloud_unreachable");
    }

    /// <summary>A manutenção periódica do hub, no intervalo da configuração. O journal reprovado na
    /// conferência para o laço.</summary>
    private async Task ManterAsync(CancellationToken ct) {
        var intervalo = TimeSpan.FromMinutes(_configuracao.Hub.IntervaloDaManutencaoMinutos);
        while (!ct.IsCancellationRequested) {
            try {
                await ManterUmaVezAsync();
                await Task.Delay(intervalo, _relogio, ct);
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                break;
            } catch (JournalIndisponivel indisponivel) {
                _estado = EstadoDoHubLocal.Recuperando;
                _motivo = $"o journal do hub reprovou na conferência periódica: {indisponivel.Message}";
                _log.LogError(indisponivel, "hub da loja: {Motivo}", _motivo);
                break;
            } catch (Exception excecao) {
                _log.LogWarning(excecao, "hub da loja: a manutenção falhou; tenta de novo na próxima volta");
                try { await Task.Delay(intervalo, _relogio, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>Uma volta da manutenção: conferência do journal, backup diário vencido e retenção.</summary>
    public async Task ManterUmaVezAsync() {
        if (_hub is not { } hub) return;
        await hub.Journal.ConferirIntegridade();
        if (await hub.Journal.FazerBackupDiarioSeVencido() is { } backup)
            _log.LogInformation("hub da loja: backup conferido em {Caminho} ({Bytes} bytes)", backup.Caminho, backup.Bytes);
        var apagadas = await hub.Journal.AplicarRetencao();
        if (apagadas > 0) _log.LogInformation("hub da loja: {Quantas} tentativa(s) com ACK há mais de 30 dias saíram do journal", apagadas);
    }

    public async Task StopAsync(CancellationToken cancellationToken) {
        // Cancelling first stops the startup during its waits, so the 10-second wait below is
        // usually short.
        await _parada.CancelAsync(); // aborta a partida no meio
        if (_partida is { } partida)
            try { await partida.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken); }
            catch (Exception excecao) when (excecao is OperationCanceledException or TimeoutException) { }
        await DesligarAsync();
    }

    /// <summary>Para os laços, desconecta o módulo de TEF e fecha o journal. <paramref name="antesDeFechar"/>
    /// roda com o journal ainda aberto e os laços parados.</summary>
    private async Task DesligarAsync(Func<HubDaLoja, Task>? antesDeFechar = null) {
        // The TEF executor is unbound first so no result reaches a hub that is closing.
        _tef.Executor?.ConectarHub(null);
        var ciclo = _ciclo;
        if (ciclo is not null) await ciclo.CancelAsync();
        // Loops and background executions get 15 seconds in total; after that the journal closes
        // anyway.
        try { await Task.WhenAll([.. _lacos, .. _execucoes.Keys]).WaitAsync(TimeSpan.FromSeconds(15)); }
        catch (Exception excecao) when (excecao is OperationCanceledException or TimeoutException or ObjectDisposedException) { }
        catch (Exception excecao) { _log.LogWarning(excecao, "hub da loja: um laço terminou com erro no desligamento"); }
        var hub = _hub;
        if (hub is not null && antesDeFechar is not null)
            try { await antesDeFechar(hub); }
                catch (Exception excecao) when (excecao is not OutOfMemoryException) {
                    _log.LogError(excecao, "hub da loja: a leitura do journal antes de fechar falhou");
                }
        // Fields are cleared before disposing, so concurrent readers see no hub rather than a
        // closed one; they still catch ObjectDisposedException for the gap.
        _hub = null;
        _ciclo = null;
        _lacos = [];
        hub?.Dispose();
        ciclo?.Dispose();
        // A mounted hub that shut down shows Recuperando; an unpaired one stays NaoPareado.
        if (_estado is not EstadoDoHubLocal.NaoPareado) _estado = EstadoDoHubLocal.Recuperando;
    }

    public void Dispose() {
        _parada.Cancel();
        _hub?.Dispose();
        _chave?.Dispose();
        _http.Dispose();
    }
}
