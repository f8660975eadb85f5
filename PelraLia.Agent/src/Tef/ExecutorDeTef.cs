using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PelraLia.Agent.Tef;

/// <summary>
/// Cuida de uma operação de TEF de ponta a ponta e guarda o resultado até o hub confirmar.
///
/// <para>
/// As rotas do canal falam com ele. O hub que recebe os resultados é cadastrado
/// em <see cref="ConectarHub"/>. Na partida do agente, <see cref="IniciarAsync"/>
/// recupera o que ficou sem desfecho num desligamento.
/// </para>
///
/// <para>
/// Só uma operação por vez. Quem chega enquanto outra anda é recusado como
/// ocupado e nunca fica na fila.
/// </para>
///
/// <para>
/// O número da ordem (DeviceOperationId) é a chave. A mesma ordem repetida
/// devolve o que já aconteceu. A mesma operação com outro número é recusada.
/// </para>
/// </summary>
public sealed class ExecutorDeTef : IDisposable
{
    /// <summary>
    /// Folga entre o relógio do provedor e o nosso ao comparar o instante da
    /// última interação com o início da operação.
    /// </summary>
    public static readonly TimeSpan ToleranciaDoRelogio = TimeSpan.FromSeconds(5);

    private const string MarcaDaRecuperacao = "recuperação";

    private readonly IProvedorDeTef _provedor;
    private readonly JournalTecnico _journal;
    private readonly ILogger _log;
    private readonly TimeProvider _relogio;
    private readonly Lock _trava = new();
    private readonly SemaphoreSlim _entrega = new(1, 1);
    private readonly CancellationTokenSource _parada = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<OperacaoTef>> _esperas =
        new(StringComparer.Ordinal);

    private IReceptorDeResultadosTef? _hub;
    private bool _pronto;
    private string? _emCurso;
    private SituacaoDoProvedorTef _situacao;

    public ExecutorDeTef(
        IProvedorDeTef provedor,
        JournalTecnico journal,
        ILogger<ExecutorDeTef>? log = null,
        TimeProvider? relogio = null)
    {
        _provedor = provedor;
        _journal = journal;
        _log = log ?? NullLogger<ExecutorDeTef>.Instance;
        _relogio = relogio ?? TimeProvider.System;
    }

    public string Provedor => _provedor.Nome;
    public bool ConfirmaSozinho => _provedor.ConfirmaSozinho;

    /// <summary>Se o servidor do provedor respondeu na última consulta.</summary>
    public SituacaoDoProvedorTef SituacaoDoProvedor
    {
        get { lock (_trava) return _situacao; }
    }

    public EstadoDoTef Estado
    {
        get
        {
            lock (_trava)
            {
                if (!_pronto) return EstadoDoTef.Recuperando;
                if (_emCurso is not null) return EstadoDoTef.Ocupado;
            }
            // The journal read happens outside the lock, so the result may already be out of date
            // when it returns.
            return _journal.SemDesfecho().Count > 0 ? EstadoDoTef.RecuperacaoPendente : EstadoDoTef.Pronto;
        }
    }

    /// <summary>Operação em andamento agora, pra mostrar na tela.</summary>
    public string? OperacaoEmCurso
    {
        // The recovery marker is shown as no operation.
        get { lock (_trava) return _emCurso == MarcaDaRecuperacao ? null : _emCurso; }
    }

    /// <summary>
    /// O seletor cadastra aqui o hub que recebe os resultados. O executor já
    /// entrega os que ficaram pendentes de quando não havia ninguém pra receber.
    /// </summary>
    public void ConectarHub(IReceptorDeResultadosTef? hub)
    {
        lock (_trava) _hub = hub;
        if (hub is not null) EntregarEmSegundoPlano();
    }

    /// <summary>
    /// Na partida, recupera o que ficou sem desfecho e só então libera as
    /// rotas. O hub chega depois, pelo seletor, e o que ficou registrado vai
    /// na primeira conexão.
    /// </summary>
    public async Task IniciarAsync(CancellationToken cancelamento = default)
    {
        using var juntos = CancellationTokenSource.CreateLinkedTokenSource(cancelamento, _parada.Token);

        var pendentes = _journal.SemDesfecho();
        if (pendentes.Count > 0)
        {
            _log.LogInformation("TEF: {Quantas} operação(ões) sem desfecho na partida; recuperando",
                pendentes.Count);
            try { await RecuperarAsync(pendentes, juntos.Token); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogError(ex, "TEF: a recuperação da partida falhou");
            }
        }

        // Ready is set even when recovery threw, other than by cancellation. If it was cancelled,
        // the exception propagates and the agent stays Recuperando.
        lock (_trava) _pronto = true;
        _log.LogInformation("TEF ({Provedor}) pronto: {Estado}", _provedor.Nome, Estado);
    }

    /// <summary>
    /// Recupera o que ficou sem desfecho enquanto ninguém está operando. Faz o
    /// mesmo que a partida, mas depois dela, para quando a rede ou o pinpad
    /// demoram a voltar. Nunca corre em paralelo com outra recuperação nem com
    /// uma ordem, e usa o mesmo caminho da partida: <see cref="RecuperarAsync"/>.
    /// Devolve <c>false</c> se não pôde rodar agora.
    /// </summary>
    public async Task<bool> TentarRecuperarAsync(CancellationToken cancelamento = default)
    {
        lock (_trava)
        {
            if (!_pronto || _emCurso is not null) return false;
            if (_journal.SemDesfecho().Count == 0) return true;
            // The marker string fills the slot, so Ordenar refuses with Ocupado. OperacaoEmCurso
            // and the refusal both hide it as null.
            _emCurso = MarcaDaRecuperacao;
        }
        try
        {
            using var juntos = CancellationTokenSource.CreateLinkedTokenSource(cancelamento, _parada.Token);
            await RecuperarAsync(_journal.SemDesfecho(), juntos.Token);
            return true;
        }
        finally
        {
            lock (_trava) _emCurso = null;
        }
    }

    /// <summary>
    /// Vê se o provedor responde, perguntando o último retorno, e guarda o
    /// resultado na situação do provedor. Só corre parado: se o agente ainda não
    /// está pronto, ou se há operação em curso ou recuperação, devolve o que já
    /// se sabe.
    /// </summary>
    public async Task<SituacaoDoProvedorTef> SondarAsync(CancellationToken cancelamento = default)
    {
        lock (_trava)
        {
            if (!_pronto || _emCurso is not null) return _situacao;
            // Probing takes the same slot, so the last-result query never runs alongside a call
            // that could replace that result.
            _emCurso = MarcaDaRecuperacao;
        }
        try
        {
            Anotar(await _provedor.UltimoRetornoAsync(cancelamento));
            return SituacaoDoProvedor;
        }
        finally
        {
            lock (_trava) _emCurso = null;
        }
    }

    /// <summary>
    /// Recebe uma ordem e a coloca pra andar em segundo plano.
    ///
    /// <para>
    /// Devolve na hora a operação no estado em que está e se ela foi aceita
    /// agora. Não bloqueia esperando o pinpad.
    /// </para>
    ///
    /// <para>
    /// As recusas saem daqui lançadas: conflito com a ordem guardada, a mesma
    /// operação com outro número, ou o agente ocupado.
    /// </para>
    /// </summary>
    public (DeviceOperationView Visao, bool Aceita) Ordenar(DeviceTefOrder ordem)
    {
        (var tipo, var parametros) = CanalHubAgente.Conferir(ordem, _provedor.Nome);

        OperacaoTef nova;
        // One lock covers the duplicate check, the busy check, the insert and taking the slot. Two
        // concurrent orders cannot both pass and both start.
        lock (_trava)
        {
            ObjectDisposedException.ThrowIf(_parada.IsCancellationRequested, this);

            // A mesma ordem repetida: devolve o que já aconteceu com ela.
            var igual = _journal.Obter(ordem.DeviceOperationId);
            if (igual is not null)
            {
                // The same device id with a different payload hash or operation id is a conflict.
                // It is never treated as a repeat.
                if (igual.HashDoPedido != ordem.PayloadHash
                    || igual.OperationId != ordem.OperationId)
                {
                    throw RecusaDoTef.Conflito(ordem.DeviceOperationId);
                }
                return (CanalHubAgente.Ver(igual), false);
            }

            // A mesma operação com outro número de ordem: não começa outra.
            var mesmoPedido = _journal.ObterPorOperacao(ordem.OperationId);
            if (mesmoPedido is not null)
                throw RecusaDoTef.OperacaoComOutraOrdem(ordem.OperationId, mesmoPedido.DeviceOperationId);

            if (!_pronto || _emCurso is not null)
                throw RecusaDoTef.Ocupado(_emCurso == MarcaDaRecuperacao ? null : _emCurso);

            var agora = _relogio.GetUtcNow();
            nova = new OperacaoTef
            {
                OperationId = ordem.OperationId,
                DeviceOperationId = ordem.DeviceOperationId,
                Provedor = _provedor.Nome,
                Tipo = tipo,
                Parametros = parametros,
                HashDoPedido = ordem.PayloadHash,
                Estado = EstadoDaOperacaoTef.Registrada,
                CriadaEm = agora,
                AtualizadaEm = agora,
            };
            _journal.Inserir(nova);
            // The slot is taken before the lock is released. Any order that arrives after this
            // sees Ocupado until ExecutarAsync frees it.
            _emCurso = nova.DeviceOperationId;
        }

        _log.LogInformation("TEF {Device} (operação {Operation}): {Tipo} de {Valor} recebida",
            nova.DeviceOperationId, nova.OperationId, nova.Tipo, Reais(nova.Parametros.Valor));
        // Nothing awaits this task. ExecutarAsync catches its own exceptions and frees the slot in
        // its finally block.
        _ = Task.Run(() => ExecutarAsync(nova));
        return (CanalHubAgente.Ver(nova), true);
    }

    /// <summary>Consulta de recuperação do PDV: o estado da operação com esse número.</summary>
    public DeviceOperationView Perguntar(string deviceOperationId)
        => CanalHubAgente.Ver(_journal.Obter(deviceOperationId) ?? throw RecusaDoTef.NaoEncontrada(deviceOperationId));

    public OperacaoTef? Obter(string deviceOperationId) => _journal.Obter(deviceOperationId);
    public OperacaoTef? ObterPorOperacao(string operationId) => _journal.ObterPorOperacao(operationId);

    /// <summary>O que ainda não teve o recebimento confirmado pelo hub.</summary>
    public IReadOnlyList<DeviceOperationView> SemAck()
        => _journal.SemAck().Select(CanalHubAgente.Ver).ToList();

    /// <summary>
    /// O hub acabou de confirmar. O agente guarda a prova (o mesmo
    /// acknowledged_at) e marca a operação como entregue.
    /// </summary>
    public DeviceOperationView ConfirmarRecebimento(DeviceResultAck ack)
    {
        lock (_trava)
        {
            var op = _journal.Obter(ack.DeviceOperationId) ?? throw RecusaDoTef.NaoEncontrada(ack.DeviceOperationId);

            // Repetição: o hub confirma outra vez, e o agente devolve o que já está.
            if (op.Estado == EstadoDaOperacaoTef.Entregue
                && CanalHubAgente.Estado(op) == ack.State)
            {
                return CanalHubAgente.Ver(op);
            }

            // O número diz que é a mesma operação. Se o estado ou o desfecho
            // não conferem, o sistema do outro lado conta outra coisa.
            if (op.Estado != EstadoDaOperacaoTef.Concluida
                || CanalHubAgente.Estado(op) != ack.State)
            {
                throw RecusaDoTef.ResultadoDiferente(ack.DeviceOperationId);
            }

            var entregue = _journal.Gravar(op, op with
            {
                Estado = EstadoDaOperacaoTef.Entregue,
                RecebidaPeloHubEm = ack.AcknowledgedAt,
                AtualizadaEm = _relogio.GetUtcNow(),
            });
            _log.LogInformation("TEF {Device}: o hub confirmou {Estado}",
                op.DeviceOperationId, ack.State);
            return CanalHubAgente.Ver(entregue);
        }
    }

    /// <summary>
    /// Entrega ao hub cadastrado os resultados concluídos cujo recebimento ainda
    /// não foi confirmado. Sem hub, não move nada: a operação fica para a
    /// próxima conexão.
    /// </summary>
    public async Task EntregarPendentesAsync(CancellationToken cancelamento = default)
    {
        IReceptorDeResultadosTef? hub;
        // The hub is read once. A hub registered while this delivery runs is served by the next
        // delivery.
        lock (_trava) hub = _hub;
        if (hub is null) return;

        // One delivery at a time. Overlapping calls from Concluir and ConectarHub would otherwise
        // send the same result twice.
        await _entrega.WaitAsync(cancelamento);
        try
        {
            var pendentes = _journal.SemAck().Where(o => o.Estado == EstadoDaOperacaoTef.Concluida);
            foreach (var op in pendentes)
            {
                var view = CanalHubAgente.Ver(op);
                try
                {
                    var ack = await hub.EntregarAsync(view, cancelamento);
                    // A prova de recebimento diz de qual operação: quem devolve outra
                    // não confirmou esta.
                    if (ack.DeviceOperationId != op.DeviceOperationId)
                        throw RecusaDoTef.ResultadoDiferente(op.DeviceOperationId);
                    // A rejection thrown from ConfirmarRecebimento falls into the generic catch
                    // below. The result stays unconfirmed and is offered again on a later
                    // delivery.
                    ConfirmarRecebimento(ack);
                }
                catch (RecusaDoResultadoPeloHub recusa) when (recusa.HubNaoConheceAOrdem)
                {
                    // O hub de agora não conhece a ordem: ela é do hub anterior.
                    SepararDoHubAnterior(op, recusa.Message);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.LogWarning("TEF {Device}: o hub não confirmou o resultado ({Motivo}); entrega de novo depois",
                        op.DeviceOperationId, ex.Message);
                }
            }
        }
        finally
        {
            _entrega.Release();
        }
    }

    /// <summary>
    /// Deixa de oferecer o resultado no hub atual, pelo que ele mesmo respondeu:
    /// a ordem foi guardada num hub anterior, e no de agora ela não existe. O
    /// que não teve efeito econômico é encerrado aqui. O resto fica guardado
    /// para conferir na gestão.
    /// </summary>
    private void SepararDoHubAnterior(OperacaoTef op, string motivo)
    {
        OperacaoTef separada;
        lock (_trava)
        {
            var atual = _journal.Obter(op.DeviceOperationId);

            // O hub pode ter confirmado esta operação por outro caminho enquanto
            // a entrega terminava.
            if (atual is null || atual.Estado != EstadoDaOperacaoTef.Concluida) return;

            // Rejected, cancelled or no-effect outcomes moved no money, so they can be closed
            // here. Approved and unknown outcomes are kept for review.
            var semEfeito = atual.Desfecho is DesfechoTef.Negada or DesfechoTef.CanceladaNoTef or DesfechoTef.SemEfeito;
            separada = _journal.Gravar(atual, atual with
            {
                Estado = semEfeito ? EstadoDaOperacaoTef.EncerradaSemHub : EstadoDaOperacaoTef.DoHubAnterior,
                AtualizadaEm = _relogio.GetUtcNow(),
            }, semEfeito
                ? $"o hub da loja de agora não conhece esta ordem ({motivo}): é do hub anterior deste computador. Sem efeito econômico, encerrada aqui"
                : $"o hub da loja de agora não conhece esta ordem ({motivo}): é do hub anterior deste computador. Fica para conferir na gestão");
        }

        _log.LogWarning("TEF {Device} (operação {Operation}): {Tipo} {Desfecho} do hub anterior deste " +
                        "computador — o hub da loja de agora não conhece a ordem; o agente parou de " +
                        "entregar e {Destino}",
            separada.DeviceOperationId, separada.OperationId, separada.Tipo, separada.Desfecho,
            separada.Estado == EstadoDaOperacaoTef.DoHubAnterior ? "a guardou para conferir na gestão" : "a encerrou, sem efeito econômico");
    }

    /// <summary>Operações que ficaram com um hub anterior, guardadas para conferir na gestão.</summary>
    public IReadOnlyList<OperacaoTef> DoHubAnterior() => _journal.DoHubAnterior();

    public async Task<DeviceOperationView> AguardarAsync(string deviceOperationId, CancellationToken cancelamento = default)
    {
        // The waiter is registered before the journal is read. If Concluir runs between the read
        // and the await, it still finds this entry and completes it, so the wait cannot hang.
        // RunContinuationsAsynchronously keeps the waiter's continuation off the thread that
        // called Concluir, which may be holding up the rest of the operation.
        var espera = _esperas.GetOrAdd(deviceOperationId, _ => new TaskCompletionSource<OperacaoTef>(
            TaskCreationOptions.RunContinuationsAsynchronously));

        var atual = _journal.Obter(deviceOperationId);
        // A missing operation or one that already has an outcome is answered at once, and the
        // entry just registered is dropped.
        if (atual is null || !atual.SemDesfecho)
        {
            _esperas.TryRemove(deviceOperationId, out _);
            return CanalHubAgente.Ver(atual ?? throw RecusaDoTef.NaoEncontrada(deviceOperationId));
        }

        return CanalHubAgente.Ver(await espera.Task.WaitAsync(cancelamento));
    }

    // ------------------------------------------------------------------
    // O que anda em segundo plano

    private async Task ExecutarAsync(OperacaoTef op)
    {
        var parada = _parada.Token;
        try
        {
            // O que ficou sem desfecho antes desta é recuperado primeiro: o último
            // retorno do provedor só guarda uma transação.
            var anteriores = _journal.SemDesfecho().Where(o => o.DeviceOperationId != op.DeviceOperationId).ToList();
            // The provider keeps only its last result. Recovering older pending operations before
            // this call starts stops the new transaction from overwriting the evidence they need.
            if (anteriores.Count > 0)
            {
                await RecuperarAsync(anteriores, parada);

                var ainda = _journal.SemDesfecho().Where(o => o.DeviceOperationId != op.DeviceOperationId).ToList();
                // Recovery can leave operations pending, for example when the provider did not
                // connect. The new order then closes as SemEfeito and nothing reaches the pinpad.
                if (ainda.Count > 0)
                {
                    // Nada foi mandado ao pinpad: a operação anterior ainda está
                    // incerta, e começar outra agora misturaria as duas.
                    Concluir(op, DesfechoTef.SemEfeito, null, null,
                        "previous_operation_pending",
                        $"a operação anterior {ainda[0].DeviceOperationId} ainda está sem desfecho " +
                        "(o E1_Connect não respondeu à recuperação): nada foi enviado ao pinpad");
                    return;
                }
            }

            // Daqui em diante a chamada pode chegar ao pinpad: a operação passa a EmAndamento antes dela.
            var agora = _relogio.GetUtcNow();
            // EmAndamento is written before the provider call. After a crash, recovery queries the
            // provider's last result only for EmAndamento rows. A row still in Registrada is
            // closed as SemEfeito without any query, which is only correct while no call has
            // started.
            op = _journal.Gravar(op, op with { Estado = EstadoDaOperacaoTef.EmAndamento, IniciadaEm = agora, AtualizadaEm = agora });

            var p = op.Parametros;
            var resposta = op.Tipo == TipoDeOperacaoTef.Venda
                ? await _provedor.VenderAsync(
                    new PedidoDeVendaTef(p.Valor, p.Forma!.Value, p.Parcelas, p.Financiamento), parada)
                : await _provedor.CancelarAsync(
                    new PedidoDeCancelamentoTef(p.Valor, p.NsuOriginal!,
                        DateOnly.FromDateTime(p.DataHoraOriginal!.Value)), parada);

            Anotar(resposta);
            switch (resposta.Situacao)
            {
                case SituacaoDaChamada.Respondeu:
                    if (resposta.Desfecho == DesfechoTef.Desconhecida)
                    {
                        // O envelope do provedor se contradiz: o agente não adivinha o desfecho.
                        Concluir(op, DesfechoTef.Desconhecida, resposta.Resultado, resposta.IdDaInteracao,
                            "provider_inconsistent",
                            resposta.Detalhe ?? "o envelope do provedor diz uma coisa num campo e outra no outro: confira no portal da Elgin");
                        break;
                    }

                    var resultado = resposta.Resultado!;
                    var detalhe = resposta.Detalhe;

                    // O valor aprovado diferente do pedido fica registrado no detalhe.
                    if (resposta.Desfecho == DesfechoTef.Aprovada
                        && resultado.Valor is decimal aprovado && aprovado != p.Valor)
                    {
                        detalhe =
                            $"o TEF aprovou {Reais(aprovado)}, e o pedido era de {Reais(p.Valor)}";
                    }

                    Concluir(op, resposta.Desfecho!.Value, resultado, resposta.IdDaInteracao, null, detalhe);
                    break;

                case SituacaoDaChamada.NaoConectou:
                    // Não conectou: nada foi enviado ao pinpad.
                    Concluir(op, DesfechoTef.SemEfeito, null, null, "provider_unreachable",
                        $"{resposta.Detalhe}: nada foi enviado ao pinpad");
                    break;

                default:
                    // Sem resposta: a interação pode ter acontecido, então recupera
                    // pelo último retorno antes de desistir.
                    _log.LogWarning("TEF {Device}: sem resposta do provedor ({Detalhe}); recuperando pelo último retorno",
                        op.DeviceOperationId, resposta.Detalhe);
                    // Only this operation is passed. It has just been written as EmAndamento, so
                    // it is eligible to adopt the last result.
                    await RecuperarAsync([op], parada);
                    break;
            }
        }
        catch (OperationCanceledException) when (parada.IsCancellationRequested)
        {
            // Parou com o agente: fica sem desfecho para a próxima partida.
        }
        catch (Exception erro)
        {
            _log.LogError(erro, "TEF {Device}: falha no agente durante a operação", op.DeviceOperationId);
        }
        finally
        {
            lock (_trava)
            {
                // The slot is freed only if it still holds this id, so this never clears a slot
                // taken by someone else.
                if (_emCurso == op.DeviceOperationId) _emCurso = null;
            }
        }
    }

    /// <summary>
    /// Resolve o que ficou sem desfecho num desligamento ou num agente parado no
    /// meio de uma operação.
    ///
    /// <para>
    /// O provedor guarda <b>só o último</b> retorno. Por isso só a operação em
    /// andamento mais nova pode adotá-lo, e só se ele de fato for dela. As mais
    /// antigas ficam com desfecho desconhecido.
    /// </para>
    /// </summary>
    private async Task RecuperarAsync(IReadOnlyList<OperacaoTef> pendentes, CancellationToken cancelamento)
    {
        // Registradas não chegaram a chamar o TEF: nada foi enviado ao pinpad.
        foreach (var registrada in pendentes.Where(o => o.Estado == EstadoDaOperacaoTef.Registrada))
            Concluir(registrada, DesfechoTef.SemEfeito, null, null, "agent_stopped_before_call",
                "o Conector parou antes de chamar o TEF: nada foi enviado ao pinpad");

        // Newest first, by IniciadaEm, falling back to CriadaEm when the call never started. Only
        // index 0 may adopt the last result.
        var emAndamento = pendentes.Where(o => o.Estado == EstadoDaOperacaoTef.EmAndamento)
            .OrderByDescending(o => o.IniciadaEm ?? o.CriadaEm).ToList();
        if (emAndamento.Count == 0) return;

        var ultimo = await _provedor.UltimoRetornoAsync(cancelamento);
        Anotar(ultimo);

        // A SemResposta that did carry an HTTP status still goes on. PorQueNaoCasa then turns it
        // into recovery_http_<status>, and the operation becomes Desconhecida instead of staying
        // pending.
        if (ultimo.Situacao == SituacaoDaChamada.NaoConectou
            || (ultimo.Situacao == SituacaoDaChamada.SemResposta && ultimo.StatusHttp is null))
        {
            // Sem canal: continuam pendentes, e a próxima tentativa pergunta de novo.
            _log.LogWarning("TEF: a recuperação não consultou o provedor ({Detalhe}); {Quantas} operação(ões) continuam pendentes",
                ultimo.Detalhe, emAndamento.Count);
            return;
        }

        // O último retorno se aplica a uma única transação em andamento: a mais nova.
        foreach (var velha in emAndamento.Skip(1))
            Concluir(velha, DesfechoTef.Desconhecida, null, null, "recovery_superseded",
                "outra operação começou depois desta, e o ultimo_retorno só guarda a última: confira no portal da Elgin");

        var op = emAndamento[0];
        var porQueNao = PorQueNaoCasa(op, ultimo);
        if (porQueNao is null)
        {
            Concluir(op, ultimo.Desfecho!.Value, ultimo.Resultado, ultimo.IdDaInteracao,
                ultimo.Desfecho == DesfechoTef.Desconhecida ? "provider_inconsistent" : null,
                "adotado do ultimo_retorno na recuperação");
        }
        else
        {
            Concluir(op, DesfechoTef.Desconhecida, null, null, porQueNao.Value.Codigo,
                $"o ultimo_retorno não é desta operação ({porQueNao.Value.Motivo}): confira no portal da Elgin");
        }
    }

    /// <summary>
    /// Por que o ultimo_retorno não é desta operação, ou <c>null</c> se é.
    ///
    /// <para>
    /// Confere, em ordem, a resposta do provedor, o tipo, o valor, o instante, a
    /// forma de pagamento e o id da interação. Também recusa um id que já foi
    /// adotado por outra operação.
    /// </para>
    /// </summary>
    private (string Codigo, string Motivo)? PorQueNaoCasa(OperacaoTef op, RetornoDoProvedor ultimo)
    {
        // Example codes: status 500 gives "recovery_http_500", and a missing status gives
        // "recovery_http_error".
        if (ultimo.Situacao != SituacaoDaChamada.Respondeu)
            return ($"recovery_http_{ultimo.StatusHttp?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "error"}",
                $"o provedor respondeu HTTP {ultimo.StatusHttp}: {ultimo.Detalhe}");

        // 1. O tipo da última interação tem que ser o da operação.
        if (ultimo.Resultado is null || !RetornoElgin.Confere(ultimo.Tipo ?? TipoDoRetornoTef.Outro, op.Tipo))
            return ("recovery_not_found", $"a última interação é {ultimo.Tipo}, e a operação é {op.Tipo}");

        // 2. O valor tem que ser o da operação. Faltar na resposta também não casa.
        if (ultimo.Resultado.Valor != op.Parametros.Valor)
            return ("recovery_not_found",
                $"o valor é {(ultimo.Resultado.Valor is decimal valor ? Reais(valor) : "desconhecido")}, e a operação é de {Reais(op.Parametros.Valor)}");

        // 3. O cronograma: o que o provedor registrou, contra o nosso relógio.
        var inicio = op.IniciadaEm ?? op.CriadaEm;
        if (ultimo.Resultado.DataHora is not DateTimeOffset quando) return ("recovery_not_found", "a última interação não tem data");
        // Only a timestamp that is too old is rejected. With the operation started at 10:00:00, a
        // result stamped 09:59:56 passes and one stamped 09:59:54 does not. A later timestamp
        // always passes.
        if (quando < inicio - ToleranciaDoRelogio)
            return ("recovery_not_found", $"a última interação é de {quando:dd/MM/yyyy HH:mm:ss}, antes do início desta ({inicio.ToOffset(quando.Offset):dd/MM/yyyy HH:mm:ss})");

        // 4. A forma: débito de um lado e não do outro é outra venda.
        if (op.Tipo == TipoDeOperacaoTef.Venda
            && ultimo.Resultado.Forma is FormaDoTef pinpad && op.Parametros.Forma is FormaDoTef pedido)
        {
            // Only debit against non-debit is compared. Any two non-debit forms count as the same
            // here.
            var debitoNoPinpad = pinpad == FormaDoTef.Debito; var debitoNoPedido = pedido == FormaDoTef.Debito;
            if (debitoNoPinpad != debitoNoPedido)
                return ("recovery_not_found", $"a última interação é no {pinpad}, e a operação é no {pedido}");
        }

        // 5. O id da interação: é o que prova que não é o resultado de outra operação.
        if (string.IsNullOrWhiteSpace(ultimo.IdDaInteracao))
            return ("recovery_not_found", "a última interação não tem id: não há como provar que ela não é o resultado de outra operação");

        // This operation's own id is passed, so a result it adopted earlier does not count as used
        // by another one when recovery runs again.
        if (_journal.InteracaoJaUsada(ultimo.IdDaInteracao!, ultimo.Resultado.CodigoDeControle, op.DeviceOperationId))
            return ("recovery_already_adopted", "a última interação já é o resultado de outra operação");

        return null;
    }

    private void Concluir(OperacaoTef op, DesfechoTef desfecho, ResultadoTef? resultado, string? idDaInteracao, string? codigoDaFalha, string? detalhe)
    {
        var agora = _relogio.GetUtcNow();
        var concluida = _journal.Gravar(op, op with
        {
            Estado = EstadoDaOperacaoTef.Concluida,
            Desfecho = desfecho,
            Resultado = resultado,
            IdDaInteracao = idDaInteracao,
            CodigoDaFalha = codigoDaFalha,
            Detalhe = detalhe,
            ConcluidaEm = agora,
            AtualizadaEm = agora,
        });

        _log.LogInformation("TEF {Device} (operação {Operation}): {Tipo} {Desfecho} {Codigo} {Detalhe}",
            op.DeviceOperationId, op.OperationId, op.Tipo, desfecho, codigoDaFalha, detalhe);

        // TryRemove before TrySetResult means only one caller completes a given wait, even if two
        // paths conclude the same id.
        if (_esperas.TryRemove(op.DeviceOperationId, out var espera))
            espera.TrySetResult(concluida);

        // Entrega ao hub em segundo plano.
        EntregarEmSegundoPlano();
    }

    /// <summary>
    /// Entrega ao hub, em segundo plano, o que ainda não teve o recebimento
    /// confirmado. Quem precisa esperar o desfecho usa <see cref="AguardarAsync"/>.
    /// </summary>
    private void EntregarEmSegundoPlano()
    {
        var parada = _parada.Token;
        // CancellationToken.None lets the task always start. Stopping is seen through the token
        // inside, and its cancellation is swallowed.
        _ = Task.Run(async () =>
        {
            try { await EntregarPendentesAsync(parada); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { }
        }, CancellationToken.None);
    }

    private void Anotar(RetornoDoProvedor retorno)
    {
        // Respondeu: no ar. Não conectou: fora do ar. Sem resposta: fora do ar se
        // não veio HTTP nenhum, e respondeu com erro se veio.
        var situacao = retorno.Situacao switch
        {
            SituacaoDaChamada.Respondeu => SituacaoDoProvedorTef.NoAr,
            SituacaoDaChamada.NaoConectou => SituacaoDoProvedorTef.ForaDoAr,
            _ => retorno.StatusHttp is null ? SituacaoDoProvedorTef.ForaDoAr : SituacaoDoProvedorTef.RespondeuComErro,
        };

        lock (_trava) _situacao = situacao;
    }

    /// <summary>
    /// Invariant culture with no grouping: 1234.5 becomes "R$ 1234.50".
    /// </summary>
    private static string Reais(decimal valor) => "R$ " + valor.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    public void Dispose()
    {
        lock (_trava)
        {
            // A second Dispose returns early. The stop token is cancelled only once, under the
            // lock, so Ordenar sees it consistently.
            if (_parada.IsCancellationRequested) return;
            _parada.Cancel();
        }

        // Pending waiters are cancelled, so AguardarAsync callers do not wait forever after the
        // agent stops.
        foreach (var espera in _esperas.Values) espera.TrySetCanceled();
    }
}
