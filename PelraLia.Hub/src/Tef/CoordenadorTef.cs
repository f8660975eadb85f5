using System.Text.Json.Nodes;
using PelraLia.Hub.Agente;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Relogio;
using PelraLia.Hub.Sincronizacao;

namespace PelraLia.Hub.Tef;

/// <summary>
/// Coordena o TEF da loja: venda e cancelamento, nos dois sentidos de falha (o agente cai; a nuvem some) e com a decisão do
/// gerente quando as duas falham.
///
/// O PDV pede ao hub, o hub conversa com o agente (a janela da Elgin, no SO da loja) e com a nuvem, e a nuvem registra
/// o pagamento antes de o agente ser ordenado. `tef.iniciar` sobe antes do cartão passar: a nuvem é quem abre o
/// pagamento TEF, em espera. Se o registro chega tarde demais, nada foi dito ao cliente, e o TEF
/// volta como `FAILED_NO_EFFECT`.
///
/// Um TEF desconhecido é pendência de caixa: o caixa fica preso atrás dele até o gerente decidir (`ResolverDesconhecido`).
/// Um cancelamento só começa depois de a venda TEF estar registrada na nuvem.
/// </summary>
public sealed class CoordenadorTef
{
    private readonly JournalDeNegocio journal;
    private readonly IClienteDoAgente agente;
    private readonly ISaidaParaANuvem nuvem;
    private readonly VigiaDoRelogio relogio;
    private int _pronto;

    public CoordenadorTef(
        JournalDeNegocio journal,
        IClienteDoAgente agente,
        ISaidaParaANuvem nuvem,
        VigiaDoRelogio relogio)
    {
        this.journal = journal;
        this.agente = agente;
        this.nuvem = nuvem;
        this.relogio = relogio;
        // Printing of late copies is on by default.
        ImprimirViaTardia = true;
    }

    /// <summary>
    /// Pronto is read with Volatile and set with Interlocked, so a request thread sees Liberar
    /// without locking. Once set it never goes back to 0 here.
    /// </summary>
    public bool Pronto => Volatile.Read(ref _pronto) == 1;

    /// <summary>
    /// Imprime a via do cliente também quando o desfecho é registrado como reimpressão tardia.
    ///
    /// O padrão é imprimir. Fica desligado onde a impressão não é da loja.
    /// </summary>
    public bool ImprimirViaTardia { get; set; }

    /// <summary>O hub armou o caminho do TEF com a nuvem e esta pronto para ordenar ao agente.</summary>
    public void Liberar() => Interlocked.Exchange(ref _pronto, 1);

    /// <summary>
    /// Recebe a venda do PDV. O retorno só vem depois de o pagamento TEF estar registrado na nuvem — ou já ter
    /// terminado sem chance de cobrança. A janela da Elgin começa depois desse retorno.
    /// </summary>
    public async Task<AceiteDoPedido> PedirVenda(PedidoDeVendaTef pedido, CancellationToken ct = default)
    {
        var identidade = await ExigirOperavel();
        pedido.Validar();
        var conteudo = pedido.Conteudo();
        var hash = TextoCanonico.Hash(conteudo);

        var registro = await journal.Escrever((c, tx) =>
        {
            // The idempotency lookup runs before the clock and terminal checks. A retried request
            // gets its original attempt back even if the clock has since drifted or the terminal
            // is now busy with that same attempt.
            var existente = RepositorioTef.LerPorChave(c, tx, pedido.IdempotencyKey);
            if (existente is not null)
                return Repetir(existente, hash);

            // The clock is checked only for new attempts. A repeat never reaches this line.
            ExigirRelogio();
            ExigirCaixaLivre(c, tx, pedido.TerminalId);

            var marca = Marca(identidade);
            // For a sale, the operation id also serves as the payment id. Cancellations point
            // their PagamentoId at this value.
            var operationId = NovoId();
            RepositorioTef.Inserir(c, tx, new NovaTentativa
            {
                OperationId = operationId,
                Tipo = TipoDeOperacaoTef.Venda,
                PagamentoId = operationId,
                TerminalId = pedido.TerminalId,
                VendaId = pedido.VendaId,
                IdempotencyKey = pedido.IdempotencyKey,
                PayloadHash = hash,
                Pedido = conteudo,
                DeviceOperationId = NovoId(),
                Valor = pedido.Valor,
                Forma = pedido.Forma,
                Parcelas = pedido.Parcelas,
                Financiamento = pedido.Financiamento,
            },
                marca);

            // The attempt and its `tef.iniciar` command are written in the same transaction, so
            // neither can exist without the other. The returned sequence is what Iniciar sends to
            // the cloud.
            var sequencia = FilaDeComandos.Enfileirar(c, tx, identidade, pedido.TerminalId, operationId,
                TiposDeComando.TefIniciar, new JsonObject
                {
                    ["saleId"] = pedido.VendaId,
                    ["amount"] = Dinheiro.Texto(pedido.Valor),
                    ["form"] = Vocabulario.Texto(pedido.Forma),
                    ["installments"] = pedido.Parcelas,
                    ["financing"] = pedido.Financiamento is { } f ? Vocabulario.Texto(f) : null,
                    ["provider"] = Vocabulario.ProvedorElgin,
                }, marca);
            return new Registro(RepositorioTef.Ler(c, tx, operationId)!, false, sequencia);
        });

        // A repeat returns the stored attempt as it is now and does not call Iniciar again. Only
        // the first request drives the cloud registration.
        return registro.Repetido
            ? new AceiteDoPedido(registro.Tentativa, true)
            : new AceiteDoPedido(await Iniciar(identidade, registro.Tentativa.OperationId, registro.Sequencia, ct), false);
    }

    /// <summary>
    /// Cancelamento de uma venda TEF, com a autorização do gerente.
    ///
    /// Antes de tudo, o hub confere se a venda TEF já está registrada na nuvem: um comando diferido pode ainda não ter
    /// sido entregue, e cancelar uma venda que a nuvem não conhece abriria um pagamento orfão. O PDV espera e tenta de novo.
    /// </summary>
    public async Task<AceiteDoPedido> PedirCancelamento(PedidoDeCancelamentoTef pedido, CancellationToken ct = default)
    {
        var identidade = await ExigirOperavel();
        pedido.Validar();
        var conteudo = pedido.Conteudo();
        var hash = TextoCanonico.Hash(conteudo);

        var registro = await journal.Escrever((c, tx) =>
        {
            var existente = RepositorioTef.LerPorChave(c, tx, pedido.IdempotencyKey);
            if (existente is not null)
                return Repetir(existente, hash);

            ExigirRelogio();

            var venda = RepositorioTef.Ler(c, tx, pedido.PagamentoId);
            if (venda is not null)
            {
                // Only a confirmed sale can be cancelled. If the payment id is not in this journal
                // at all, these checks are skipped and only the duplicate-cancellation and
                // terminal checks apply.
                if (venda.Tipo != TipoDeOperacaoTef.Venda || venda.Estado != EstadoDaTentativa.Confirmed)
                    throw new RecusaDoHub(CodigoDaRecusa.PagamentoInvalido,
                        "so se cancela uma venda TEF aprovada", venda.OperationId);

                var cmds = RepositorioTef.Comandos(c, tx, venda.OperationId);
                // Every command of the sale must be Acknowledged or ConflictReview. A single
                // pending or failed command is enough to refuse.
                if (cmds.Any(cmd => cmd.Estado is not EstadoDoComando.Acknowledged and not EstadoDoComando.ConflictReview))
                    throw new RecusaDoHub(CodigoDaRecusa.PagamentoSemRegistroNaNuvem,
                        "a venda TEF ainda nao foi registrada na nuvem: espere o registro para cancelar",
                        venda.OperationId);
            }

            // At most one valid cancellation per payment. A retry with the same key never gets
            // here, because the idempotency lookup returned earlier.
            var jaExiste = RepositorioTef.CancelamentoValido(c, tx, pedido.PagamentoId);
            if (jaExiste is not null)
                throw new RecusaDoHub(CodigoDaRecusa.CancelamentoJaExiste,
                    "este pagamento TEF ja tem um cancelamento", jaExiste.OperationId);

            ExigirCaixaLivre(c, tx, pedido.TerminalId);

            var marca = Marca(identidade);
            var operationId = NovoId();
            RepositorioTef.Inserir(c, tx, new NovaTentativa
            {
                OperationId = operationId,
                Tipo = TipoDeOperacaoTef.Cancelamento,
                PagamentoId = pedido.PagamentoId,
                TerminalId = pedido.TerminalId,
                IdempotencyKey = pedido.IdempotencyKey,
                PayloadHash = hash,
                Pedido = conteudo,
                DeviceOperationId = NovoId(),
                AutorizacaoDoGerenteId = pedido.AutorizacaoDoGerenteId,
            },
                marca);

            var sequencia = FilaDeComandos.Enfileirar(c, tx, identidade, pedido.TerminalId, operationId,
                TiposDeComando.TefCancelamentoIniciar, new JsonObject
                {
                    ["paymentId"] = pedido.PagamentoId,
                    ["managerAuthorizationId"] = pedido.AutorizacaoDoGerenteId,
                }, marca);

            return new Registro(RepositorioTef.Ler(c, tx, operationId)!, false, sequencia);
        });

        return registro.Repetido
            ? new AceiteDoPedido(registro.Tentativa, true)
            : new AceiteDoPedido(await Iniciar(identidade, registro.Tentativa.OperationId, registro.Sequencia, ct), false);
    }

    /// <summary>
    /// Manda a ordem ao agente. Se o agente já devolve o desfecho, o hub o registra; se a operação segue em curso, o
    /// desfecho chega depois.
    /// </summary>
    public async Task<TentativaTef> ExecutarNoAgente(string operationId, CancellationToken ct = default)
    {
        var (tentativa, ordem) = await journal.Escrever((c, tx) =>
        {
            var t = RepositorioTef.Ler(c, tx, operationId) ?? throw new RecusaDoHub(CodigoDaRecusa.NaoEncontrada, "operacao TEF desconhecida", operationId);
            // Only Started moves forward. Any other state is returned untouched, so repeated calls
            // never send the order twice from here.
            if (t.Estado != EstadoDaTentativa.Started) return (t, null);

            // The state moves to AwaitingCustomer before the agent is called. If the hub dies
            // mid-call, the attempt is no longer Started, and Encerrar will not treat it as a
            // no-effect give-up.
            RepositorioTef.Transitar(c, tx, operationId, EstadoDaTentativa.Started, EstadoDaTentativa.AwaitingCustomer,
                "ordem entregue ao agente: a janela da Elgin conduz o operador", Marca(ExigirIdentidade(c, tx)));
            return (RepositorioTef.Ler(c, tx, operationId)!, MontarOrdem(t));
        });

        if (ordem is null)
            return tentativa;

        OperacaoNoAgente operacao;
        try
        {
            operacao = await agente.OrdenarTef(ordem, ct);
        }
        catch (RecusaDoAgente recusa)
        {
            var falha = CodigoEMensagem.Saneado(recusa.Codigo, recusa.Message);
            // An idempotency conflict means the agent holds something under this device id, so the
            // outcome becomes Unknown. Any other refusal means nothing ran.
            return recusa.Codigo == "idempotency_conflict"
                ? await Encerrar(operationId, EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.Unknown, falha,
                    "o agente tem esta ordem com outro conteudo")
                : await Encerrar(operationId, EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.FailedNoEffect, falha,
                    "o agente recusou a ordem");
        }
        catch (Exception)
        {
            // Caiu entre a ordem e a resposta: a ordem pode não ter chegado ao agente, ou a resposta se perdeu no caminho.
            // O hub consulta a operação e, se o agente não a conhece, repete a ordem idêntica; nunca se manda uma janela
            // nova no lugar da mesma.
            try
            {
                // The hub queries first and reorders only when the agent answers null. The reorder
                // reuses the same `ordem`, with the same DeviceOperationId, so the agent can
                // deduplicate it.
                operacao = await agente.ConsultarTef(ordem.DeviceOperationId, ct) ?? await agente.OrdenarTef(ordem, ct);
            }
            catch (Exception)
            {
                // The attempt stays AwaitingCustomer. Acompanhar or a later delivery from the
                // agent records the outcome.
                return await Obter(operationId); // o agente não voltou: a venda continua em andamento
            }
        }

        return operacao.EmCurso
            ? await Obter(operationId)
            : await RegistrarDesfecho(operacao, ct);
    }

    /// <summary>
    /// O agente entrega o resultado sozinho. O hub confere a ordem, registra o desfecho e avisa a nuvem; só então
    /// confirma a entrega ao agente.
    /// </summary>
    public async Task<ConfirmacaoAoAgente> ReceberResultadoDoAgente(OperacaoNoAgente operacao, CancellationToken ct = default)
    {
        if (operacao.EmCurso)
            throw new RecusaDoHub(CodigoDaRecusa.PedidoInvalido, "o agente entrega o resultado, e nao o andamento");

        // The outcome is recorded, and the cloud notified, before the agent is acked. If
        // RegistrarDesfecho throws, no ack is stored and the agent still holds the result.
        var tentativa = await RegistrarDesfecho(operacao, ct, entregue: true);
        // The confirmation time is taken after recording, so it never precedes the stored outcome.
        var agora = journal.Relogio.GetUtcNow();
        await journal.Escrever((c, tx) =>
        {
            RepositorioTef.MarcarAckAoAgente(c, tx, tentativa.OperationId, Marca(ExigirIdentidade(c, tx)));
            return true;
        });
        return new ConfirmacaoAoAgente(operacao.DeviceOperationId, operacao.Estado, agora);
    }

    /// <summary>Acompanha um TEF que espera o cliente, consultando o agente.</summary>
    public async Task<TentativaTef> Acompanhar(string operationId, CancellationToken ct = default)
    {
        var t = await Obter(operationId) ?? throw new RecusaDoHub(CodigoDaRecusa.NaoEncontrada, "operacao TEF desconhecida", operationId);
        if (t.Estado != EstadoDaTentativa.AwaitingCustomer)
            return t;

        // A null answer, meaning the agent does not know the operation, leaves the attempt as it
        // is. It is not treated as a failure.
        var operacao = await agente.ConsultarTef(t.DeviceOperationId, ct);
        return operacao is null || operacao.EmCurso ? t : await RegistrarDesfecho(operacao, ct);
    }

    // ---------------------------------------------------------------- decisão do gerente (TEF desconhecido)

    public async Task<TentativaTef> ResolverDesconhecido(DecisaoSobreDesconhecido decisao, CancellationToken ct = default)
    {
        ExigirPronto();
        decisao.Validar();
        var hash = TextoCanonico.Hash(decisao.Conteudo());

        var (resultado, enfileirada) = await journal.Escrever((c, tx) =>
        {
            // Repetição e conflito antes de tudo: uma decisão repetida não pode virar `decisao_recusada` — o PDV pede o que
            // o portal já decidiu, e trancar a chave numa recusa faria uma pendência resolvida parecer recusada.
            var jaJulgada = Sql.Consultar<(string OperationId, string PayloadHash)>(c, tx,
                "select operation_id, payload_hash from decisao_do_gerente where idempotency_key = $chave",
                r => (r.GetString(0), r.GetString(1)), ("$chave", decisao.IdempotencyKey)).SingleOrDefault();
            // With no row, SingleOrDefault gives a default tuple whose OperationId is null.
            if (jaJulgada.OperationId is not null)
            {
                if (jaJulgada.PayloadHash != hash)
                    throw new RecusaDoHub(CodigoDaRecusa.ConflitoDeIdempotencia,
                        "a mesma chave ja foi usada com outra decisao", jaJulgada.OperationId);
                return (RepositorioTef.Ler(c, tx, jaJulgada.OperationId)!, false);
            }

            var jaRecusada = Sql.Consultar<(string OperationId, string PayloadHash)>(c, tx,
                "select operation_id, payload_hash from decisao_recusada where idempotency_key = $chave",
                r => (r.GetString(0), r.GetString(1)), ("$chave", decisao.IdempotencyKey));
            // The same key and the same payload hash as an earlier refusal return that refusal's
            // attempt again. A refusal is answered the same way on every retry.
            var mesmaRecusada = jaRecusada.FirstOrDefault(r => r.PayloadHash == hash);
            if (mesmaRecusada.OperationId is not null)
                return (RepositorioTef.Ler(c, tx, mesmaRecusada.OperationId)!, false);
            // The same key, previously refused for a different operation, is a conflict. The same
            // key and operation with a new payload falls through and is judged afresh.
            var outraRecusada = jaRecusada.FirstOrDefault(r => r.OperationId != decisao.OperationId);
            if (outraRecusada.OperationId is not null)
                throw new RecusaDoHub(CodigoDaRecusa.ConflitoDeIdempotencia,
                    "a mesma chave ja foi usada com outra decisao", outraRecusada.OperationId);

            var t = RepositorioTef.Ler(c, tx, decisao.OperationId) ?? throw new RecusaDoHub(
                CodigoDaRecusa.NaoEncontrada, "operacao TEF desconhecida", decisao.OperationId);
            if (t.Estado != EstadoDaTentativa.Unknown)
                throw new RecusaDoHub(CodigoDaRecusa.EstadoNaoPermite,
                    "so um TEF desconhecido espera a decisao do gerente", t.OperationId);

            // An authorization refused once for this operation can never be reused for it, even
            // with a new key.
            var recusada = Convert.ToInt64(Sql.Escalar(c, tx,
                "select count(*) from decisao_recusada where operation_id = $op and autorizacao_id = $autorizacao",
                ("$op", t.OperationId), ("$autorizacao", decisao.AutorizacaoDoGerenteId)), System.Globalization.CultureInfo.InvariantCulture);
            if (recusada > 0)
                throw new RecusaDoHub(CodigoDaRecusa.PedidoInvalido,
                    "o PelraLia ja recusou esta autorizacao do gerente para este TEF: peca outra autorizacao", t.OperationId);

            var identidade = ExigirIdentidade(c, tx);
            var marca = Marca(identidade);
            var adotar = decisao.Decisao == DecisaoDoGerente.Adotar;
            Sql.Executar(c, tx, @"insert into decisao_do_gerente
  (operation_id, decisao, motivo, nsu_adotado, autorizacao_adotada, cnpj_credenciadora, bandeira_nome, forma,
   parcelas, financiamento, data_hora_local, autorizacao_id, idempotency_key, payload_hash, decidida_em_utc)
values ($op, $decisao, $motivo, $nsu, $autorizacaoAdotada, $cnpj, $bandeira, $forma,
        $parcelas, $financiamento, $dataHora, $autorizacao, $chave, $hash, $em)",
                ("$op", t.OperationId), ("$decisao", Vocabulario.Texto(decisao.Decisao)), ("$motivo", decisao.Motivo),
                ("$nsu", decisao.NsuAdotado), ("$autorizacaoAdotada", decisao.AutorizacaoAdotada),
                ("$cnpj", decisao.CnpjDaCredenciadora), ("$bandeira", decisao.NomeDaBandeira),
                ("$forma", decisao.Forma is { } f ? Vocabulario.Texto(f) : null), ("$parcelas", decisao.Parcelas),
                ("$financiamento", decisao.Financiamento is { } fin ? Vocabulario.Texto(fin) : null),
                ("$dataHora", decisao.DataHoraLocal), ("$autorizacao", decisao.AutorizacaoDoGerenteId),
                ("$chave", decisao.IdempotencyKey), ("$hash", hash), ("$em", marca.Utc));
            // Adopting the portal transaction confirms the attempt. Giving up closes it as
            // abandoned. Either way it stops being Unknown, which releases the terminal in
            // ExigirCaixaLivre.
            RepositorioTef.Transitar(c, tx, t.OperationId, EstadoDaTentativa.Unknown,
                adotar ? EstadoDaTentativa.Confirmed : EstadoDaTentativa.Abandoned,
                adotar ? $"o gerente adotou a transacao do portal da Elgin (NSU {decisao.NsuAdotado}): {decisao.Motivo}"
                       : $"o gerente desistiu: {decisao.Motivo}", marca);
            // The decision, the transition and the cloud command commit together. The wake-up
            // below only hurries delivery.
            FilaDeComandos.Enfileirar(c, tx, identidade, t.TerminalId, t.OperationId, TiposDeComando.TefPendenciaResolver, decisao.Payload(), marca);
            return (RepositorioTef.Ler(c, tx, t.OperationId)!, true);
        });

        if (enfileirada)
            nuvem.Despertar();
        return resultado;
    }

    // ---------------------------------------------------------------- respostas da nuvem

    /// <summary>
    /// A nuvem respondeu ao `tef.iniciar` que ficou sem resposta. Se aceitou depois de o hub parar de esperar, o hub
    /// desiste antes de ordenar ao agente e o pagamento em espera é fechado; se recusou, nada foi cobrado e nada foi
    /// dito ao cliente.
    /// </summary>
    public async Task AoReconhecerIniciar(string operationId, DesfechoDoIniciar desfecho)
    {
        var enfileirada = await journal.Escrever((c, tx) =>
        {
            var t = RepositorioTef.Ler(c, tx, operationId);
            // Only an attempt still in Created is affected. A reply for one that Iniciar already
            // settled is ignored and wakes nothing.
            if (t is null || t.Estado != EstadoDaTentativa.Created)
                return false;

            var identidade = RepositorioDaIdentidade.Ler(c, tx);
            if (identidade is null)
                return false;

            var marca = Marca(identidade);
            switch (desfecho.Tipo)
            {
                case TipoDeDesfechoDoIniciar.Aceito:
                    // The transition goes through Started so that DesistirAntesDoAgente, which
                    // expects Started, can close it. The agent is never ordered on this path.
                    RepositorioTef.Transitar(c, tx, operationId, EstadoDaTentativa.Created, EstadoDaTentativa.Started,
                        "a nuvem registrou o pagamento em espera, depois de o hub parar de esperar", marca, new Efeitos
                        {
                            Impressora = desfecho.Impressora,
                            Original = desfecho.Original,
                        });
                    // This enqueues the conclusion, which is why this branch returns true and
                    // wakes the cloud to close the waiting payment.
                    DesistirAntesDoAgente(c, tx, identidade, operationId,
                        new CodigoEMensagem(Vocabulario.Falha.HubDesistiu, "o registro na nuvem chegou tarde: o TEF nao comecou, e o pagamento em espera foi fechado"), marca);
                    return true;
                case TipoDeDesfechoDoIniciar.Recusado:
                    RepositorioTef.Transitar(c, tx, operationId, EstadoDaTentativa.Created, EstadoDaTentativa.Refused,
                        $"a nuvem recusou o inicio ({desfecho.Recusa?.Codigo}): {desfecho.Recusa?.Mensagem}", marca, new Efeitos
                        {
                            Recusa = desfecho.Recusa,
                        });
                    // A refusal enqueues nothing, so there is nothing to wake.
                    return false;
                default:
                    return false;
            }
        });

        if (enfileirada)
            nuvem.Despertar();
    }

    // ---------------------------------------------------------------- estado (para a tela do PDV e o suporte)

    public Task<TentativaTef?> Obter(string operationId) => journal.Ler(c => RepositorioTef.Ler(c, null, operationId));
    public Task<TentativaTef?> EmAbertoNoCaixa(string terminalId) => journal.Ler(c => RepositorioTef.EmAbertoNoCaixa(c, null, terminalId));
    public Task<List<TentativaTef>> ListarDoCaixa(string terminalId, int limite = 20) => journal.Ler(c => RepositorioTef.ListarDoCaixa(c, terminalId, limite));

    // ---------------------------------------------------------------- por baixo

    /// <summary>
    /// Fecha a tentativa num estado final que o hub conclui na loja e avisa a nuvem da conclusão.
    /// </summary>
    internal async Task<TentativaTef> Encerrar(string operationId, EstadoDaTentativa de, EstadoDaTentativa para, CodigoEMensagem falha, string motivo)
    {
        var fechada = await journal.Escrever((c, tx) =>
        {
            var identidade = ExigirIdentidade(c, tx);
            var marca = Marca(identidade);
            var t = RepositorioTef.Ler(c, tx, operationId)!;
            // Another path already moved the attempt on. That state is kept and nothing is
            // enqueued, but the cloud is still woken below.
            if (t.Estado != de)
                return t; // outro desfecho ganhou a corrida

            // From Started, no order has been given yet, so a no-effect failure goes through the
            // give-up path. That path both transitions and enqueues.
            if (de == EstadoDaTentativa.Started && para == EstadoDaTentativa.FailedNoEffect)
            {
                // Antes de o agente ser ordenado não houve portador, janela nem cobrança.
                DesistirAntesDoAgente(c, tx, identidade, operationId, falha, marca);
                return RepositorioTef.Ler(c, tx, operationId)!;
            }

            RepositorioTef.Transitar(c, tx, operationId, de, para, $"{motivo}: {falha.Mensagem}", marca, new Efeitos
            {
                Falha = falha,
            });
            // Only Unknown is reported as unknown. Every other target reaching here is reported as
            // a failure with no effect.
            EnfileirarConclusao(c, tx, identidade, t, para == EstadoDaTentativa.Unknown ? DesfechoTef.Desconhecida : DesfechoTef.FalhaSemEfeito, null, falha, marca);
            return RepositorioTef.Ler(c, tx, operationId)!;
        });
        nuvem.Despertar();
        return fechada;
    }

    /// <summary>
    /// Manda a via do cliente para a impressora do caixa, se a nuvem mandou imprimir e ainda não saiu. Falha de
    /// impressão não derruba o pagamento: a via fica pendente.
    /// </summary>
    internal async Task<TentativaTef> ImprimirViaDoCliente(TentativaTef t, CancellationToken ct, bool tardia = false)
    {
        // Only a confirmed sale with a printer, a non-empty customer copy, and no copy printed yet
        // is printed. A late reprint also needs ImprimirViaTardia.
        if (t.Tipo != TipoDeOperacaoTef.Venda || t.Estado != EstadoDaTentativa.Confirmed || t.ViaEntregue
            || t.Impressora is not { } impressora
            || t.Registro?.ViaDoCliente is not { Length: > 0 } via
            || tardia && !ImprimirViaTardia)
            return t;

        // The job name depends only on the payment, so every attempt to print this copy uses the
        // same name.
        var trabalho = $"tef:{t.PagamentoId}:cliente";
        DesfechoDaImpressao desfecho;
        try
        {
            desfecho = await agente.ImprimirTexto(tardia
                    ? new ImpressaoDeTexto(trabalho, impressora.Nome, impressora.LarguraDoPapelMm,
                        ViaTardia.NomeDoDocumento, ViaTardia.Texto(via, t.Registro?.DataHoraDoProvedor), true)
                    : new ImpressaoDeTexto(trabalho, impressora.Nome, impressora.LarguraDoPapelMm,
                        "Via do cliente (TEF)", via, true),
                ct);
        }
        catch (Exception)
        {
            // Any exception from the agent counts as a failed print. The copy is stored as not
            // delivered, and the payment is unaffected.
            desfecho = DesfechoDaImpressao.Falhou;
        }

        return await journal.Escrever((c, tx) =>
        {
            RepositorioTef.MarcarViaDoCliente(c, tx, t.OperationId, trabalho, desfecho == DesfechoDaImpressao.Entregue);
            return RepositorioTef.Ler(c, tx, t.OperationId)!;
        });
    }

    internal async Task<TentativaTef> RegistrarDesfecho(OperacaoNoAgente operacao, CancellationToken ct, bool entregue = false, bool viaTardia = false)
    {
        var (resultado, enfileirada) = await journal.Escrever((c, tx) =>
        {
            var t = RepositorioTef.LerPorDispositivo(c, tx, operacao.DeviceOperationId)
                ?? throw new RecusaDoHub(CodigoDaRecusa.NaoEncontrada, "o hub nao conhece esta ordem");
            // The result must name this operation and carry the hash of the order rebuilt from the
            // journal. A result for different content is refused, even when the device id matches.
            if (operacao.OperationId != t.OperationId || operacao.PayloadHash != MontarOrdem(t).PayloadHash)
                throw new RecusaDoHub(CodigoDaRecusa.ResultadoDivergente, "o resultado nao e da ordem que o hub deu", t.OperationId);

            var leitura = Interpretar(t.Tipo, operacao);

            if (t.Estado != EstadoDaTentativa.AwaitingCustomer)
            {
                // The same result hash means the same result delivered again. It is returned with
                // nothing enqueued.
                if (t.ResultadoHash == leitura.Hash)
                    return (t, false);

                // Tentativa fechada como `unknown` sem resultado do agente, e o agente acabou entregando: o resultado é
                // evidência para o gerente, e nunca dono da venda.
                if (t.Estado == EstadoDaTentativa.Unknown && t.ResultadoHash is null)
                {
                    var evidencia = new EvidenciaDoAgente(Vocabulario.Texto(leitura.Desfecho), leitura.Registro, leitura.Falha);
                    RepositorioTef.GuardarEvidencia(c, tx, t.OperationId, evidencia, leitura.Hash,
                        $"o agente entregou depois da reconciliacao: {evidencia.Desfecho}"
                        + (leitura.Registro?.Nsu is { } nsu ? $", NSU {nsu}" : "")
                        + ". O TEF continua a conferir: o gerente decide, com esta evidencia",
                        Marca(ExigirIdentidade(c, tx)));
                    return (RepositorioTef.Ler(c, tx, t.OperationId)!, false);
                }

                throw new RecusaDoHub(CodigoDaRecusa.ResultadoDivergente,
                    $"o agente devolveu outro desfecho para uma ordem que ja tem o seu ({Vocabulario.Texto(t.Estado)})", t.OperationId);
            }

            var identidade = ExigirIdentidade(c, tx);
            var marca = Marca(identidade);
            RepositorioTef.Transitar(c, tx, t.OperationId, t.Estado, leitura.Estado,
                entregue ? "o agente entregou o resultado" : "o hub perguntou ao agente", marca, new Efeitos
                {
                    Registro = leitura.Registro,
                    ResultadoHash = leitura.Hash,
                    Falha = leitura.Falha,
                });
            // The conclusion sent to the cloud and the transition commit together.
            EnfileirarConclusao(c, tx, identidade, t, leitura.Desfecho, leitura.Registro, leitura.Falha, marca);

            // A via do cliente sai depois do registro, por `ImprimirViaDoCliente`.
            return (RepositorioTef.Ler(c, tx, t.OperationId)!, true);
        });

        if (enfileirada)
            nuvem.Despertar();
        // Printing happens after the commit, so a printer failure cannot undo the recorded
        // outcome.
        return await ImprimirViaDoCliente(resultado, ct, viaTardia);
    }

    // ---------------------------------------------------------------- detalhes

    private async Task<TentativaTef> Iniciar(IdentidadeDoHub identidade, string operationId, long sequencia, CancellationToken ct)
    {
        DesfechoDoIniciar desfecho;
        try
        {
            desfecho = await nuvem.EnviarIniciar(sequencia, ct);
        }
        catch (Exception e)
        {
            // Any failure to reach the cloud becomes "no reply". The attempt stays in Created, and
            // the late reply is handled by AoReconhecerIniciar.
            desfecho = DesfechoDoIniciar.SemResposta("cloud_unreachable", e.Message);
        }

        var (tentativa, enfileirada) = await journal.Escrever((c, tx) =>
        {
            var t = RepositorioTef.Ler(c, tx, operationId)!;
            // AoReconhecerIniciar may have settled the attempt first. Its result stands.
            if (t.Estado != EstadoDaTentativa.Created)
                return (t, false); // a nuvem respondeu por outro caminho na corrida

            var marca = Marca(identidade);
            switch (desfecho.Tipo)
            {
                case TipoDeDesfechoDoIniciar.Aceito:
                    RepositorioTef.Transitar(c, tx, operationId, EstadoDaTentativa.Created, EstadoDaTentativa.Started,
                        "a nuvem registrou o pagamento em espera", marca, new Efeitos
                        {
                            Impressora = desfecho.Impressora,
                            Original = desfecho.Original,
                        });
                    // The clock is checked again after acceptance, because registration takes
                    // time. Only a clock still within limits leaves the attempt Started for the
                    // agent.
                    if (relogio.PermiteComecarTef)
                        return (RepositorioTef.Ler(c, tx, operationId)!, false);
                    // O relógio saiu do limite durante o registro: o hub desiste antes de ordenar ao agente.
                    DesistirAntesDoAgente(c, tx, identidade, operationId,
                        new CodigoEMensagem(Vocabulario.Falha.RelogioForaDoLimite, "o relogio do hub esta mais de 5 minutos fora da nuvem: o TEF nao comecou"), marca);
                    return (RepositorioTef.Ler(c, tx, operationId)!, true);
                case TipoDeDesfechoDoIniciar.Recusado:
                    RepositorioTef.Transitar(c, tx, operationId, EstadoDaTentativa.Created, EstadoDaTentativa.Refused,
                        $"a nuvem recusou o inicio ({desfecho.Recusa?.Codigo}): {desfecho.Recusa?.Mensagem}", marca, new Efeitos
                        {
                            Recusa = desfecho.Recusa,
                        });
                    return (RepositorioTef.Ler(c, tx, operationId)!, false);
                default:
                    // The attempt stays in Created with only its reason updated, and nothing is
                    // enqueued.
                    RepositorioTef.AnotarMotivo(c, tx, operationId, EstadoDaTentativa.Created,
                        "sem resposta da nuvem: o TEF nao comecou, e nenhum cartao foi passado. O hub repete o registro e fecha o pagamento se ele tiver sido aberto", marca);
                    return (RepositorioTef.Ler(c, tx, operationId)!, false);
            }
        });

        if (enfileirada)
            nuvem.Despertar();
        return tentativa;
    }

    /// <summary>
    /// Desistência antes de qualquer chamada ao agente: não houve portador, janela nem cobrança, e a tentativa fecha
    /// como `failed_no_effect`.
    /// </summary>
    private static void DesistirAntesDoAgente(Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction? tx, IdentidadeDoHub identidade, string operationId,
        CodigoEMensagem falha, MarcaDeTempo marca)
    {
        RepositorioTef.Transitar(c, tx, operationId, EstadoDaTentativa.Started, EstadoDaTentativa.FailedNoEffect,
            $"o hub desistiu antes de ordenar ao agente: {falha.Mensagem}", marca, new Efeitos { Falha = falha });
        EnfileirarConclusao(c, tx, identidade, RepositorioTef.Ler(c, tx, operationId)!,
            DesfechoTef.FalhaSemEfeito, null, falha, marca);
    }

    private static void EnfileirarConclusao(Microsoft.Data.Sqlite.SqliteConnection c,
        Microsoft.Data.Sqlite.SqliteTransaction? tx, IdentidadeDoHub identidade, TentativaTef t,
        DesfechoTef desfecho, RegistroTef? registro, CodigoEMensagem? falha, MarcaDeTempo marca)
        => FilaDeComandos.Enfileirar(c, tx, identidade, t.TerminalId, t.OperationId,
            t.Tipo == TipoDeOperacaoTef.Venda ? TiposDeComando.TefConcluir : TiposDeComando.TefCancelamentoConcluir, new JsonObject
            {
                ["outcome"] = Vocabulario.Texto(desfecho),
                ["transaction"] = registro?.ParaJson(),
                ["failure"] = falha?.ParaJson(),
            }, marca);

    private static Leitura Interpretar(TipoDeOperacaoTef tipo, OperacaoNoAgente o)
    {
        // A missing transaction becomes an empty record of this type. Type and provider are always
        // overwritten, so the agent's own values for them are ignored.
        var registro = (o.Transacao ?? RegistroTef.Vazio(tipo)).Saneado()
            with { Tipo = tipo, Provedor = Vocabulario.ProvedorElgin };
        var falha = o.Falha is { } f ? CodigoEMensagem.Saneado(f.Codigo, f.Mensagem) : null;

        return o.Estado switch
        {
            EstadoNoAgente.Confirmed => NovaLeitura(DesfechoTef.Aprovada, registro, null),
            EstadoNoAgente.Denied => NovaLeitura(DesfechoTef.Negada, registro, null),
            EstadoNoAgente.Cancelled => NovaLeitura(DesfechoTef.Cancelada, registro, null),
            EstadoNoAgente.FailedNoEffect => NovaLeitura(DesfechoTef.FalhaSemEfeito, null,
                falha ?? CodigoEMensagem.Saneado("no_effect", "a transacao nao comecou")),
            EstadoNoAgente.Unknown => NovaLeitura(DesfechoTef.Desconhecida, null,
                falha ?? CodigoEMensagem.Saneado("unknown", "o agente nao sabe o desfecho")),
            // Estado que o Elgin TEF Hub não tem: o hub trata como desconhecido, nunca inventa sucesso.
            _ => NovaLeitura(DesfechoTef.Desconhecida, null,
                new CodigoEMensagem(Vocabulario.Falha.EstadoForaDoProvedor, $"o agente devolveu {OperacaoNoAgente.Texto(o.Estado)}, que o Elgin TEF Hub nao tem")),
        };
    }

    /// <summary>
    /// The hash covers only outcome, transaction and failure. RegistrarDesfecho uses it to tell a
    /// repeated delivery from a different result.
    /// </summary>
    private static Leitura NovaLeitura(DesfechoTef desfecho, RegistroTef? registro, CodigoEMensagem? falha)
        => new(Vocabulario.EstadoPorDesfecho(desfecho), desfecho, registro, falha, TextoCanonico.Hash(new JsonObject
        {
            ["outcome"] = Vocabulario.Texto(desfecho),
            ["transaction"] = registro?.ParaJson(),
            ["failure"] = falha?.ParaJson(),
        }));

    private sealed record Leitura(EstadoDaTentativa Estado, DesfechoTef Desfecho, RegistroTef? Registro, CodigoEMensagem? Falha, string Hash);

    private static OrdemTef MontarOrdem(TentativaTef t) => t.Tipo == TipoDeOperacaoTef.Venda
        ? new OrdemTef
        {
            OperationId = t.OperationId,
            DeviceOperationId = t.DeviceOperationId,
            Funcao = TipoDeOperacaoTef.Venda,
            Valor = t.Valor!.Value,
            Forma = t.Forma,
            Parcelas = t.Parcelas,
            Financiamento = t.Financiamento,
        }
        : new OrdemTef
        {
            OperationId = t.OperationId,
            DeviceOperationId = t.DeviceOperationId,
            Funcao = TipoDeOperacaoTef.Cancelamento,
            Valor = t.Original!.Valor,
            Original = t.Original,
        };

    private void ExigirPronto()
    {
        if (!Pronto)
            throw new RecusaDoHub(CodigoDaRecusa.HubRecuperando,
                "o hub esta recuperando as operacoes da ultima sessao; o TEF volta quando terminar");
    }

    private async Task<IdentidadeDoHub> ExigirOperavel()
    {
        ExigirPronto();
        var identidade = await RepositorioDaIdentidade.Ler(journal)
            ?? throw new RecusaDoHub(CodigoDaRecusa.HubNaoPareado, "este computador nao e o hub da loja: falta o pareamento");
        if (identidade.Revogado)
            throw new RecusaDoHub(CodigoDaRecusa.HubRevogado, "a gestao revogou este hub: nenhum TEF novo por aqui");
        // This check blocks new sales and cancellations only. ResolverDesconhecido calls only
        // ExigirPronto.
        if (nuvem.Parada == "protocol_unsupported")
            throw new RecusaDoHub(CodigoDaRecusa.ProtocoloForaDaJanela,
                "a nuvem nao aceita mais esta versao do Conector: atualize-o para usar o TEF");
        return identidade;
    }

    private static IdentidadeDoHub ExigirIdentidade(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx)
        => RepositorioDaIdentidade.Ler(c, tx) ?? throw new RecusaDoHub(CodigoDaRecusa.HubNaoPareado,
            "este computador nao e o hub da loja: falta o pareamento");

    private void ExigirRelogio()
    {
        // Nada de TEF com o relógio fora do limite.
        if (!relogio.PermiteComecarTef)
            throw new RecusaDoHub(CodigoDaRecusa.RelogioForaDoLimite,
                "o relogio deste computador esta mais de 5 minutos fora da hora certa: acerte o relogio para usar o TEF");
    }

    private static void ExigirCaixaLivre(Microsoft.Data.Sqlite.SqliteConnection c, Microsoft.Data.Sqlite.SqliteTransaction? tx, string terminalId)
    {
        var emAberto = RepositorioTef.EmAbertoNoCaixa(c, tx, terminalId);
        if (emAberto is null)
            return;

        // A terminal allows one open attempt at a time. An Unknown one waits for the manager, and
        // any other open state just blocks until it ends.
        throw emAberto.Estado == EstadoDaTentativa.Unknown
            ? new RecusaDoHub(CodigoDaRecusa.PendenciaSemDecisao,
                "ha um TEF a conferir neste caixa: o gerente decide antes de um TEF novo", emAberto.OperationId)
            : new RecusaDoHub(CodigoDaRecusa.OutraOperacaoEmAberto,
                "ha outra operacao TEF em curso neste caixa: uma por vez", emAberto.OperationId);
    }

    private static Registro Repetir(TentativaTef existente, string hash)
    {
        if (existente.PayloadHash != hash)
            throw new RecusaDoHub(CodigoDaRecusa.ConflitoDeIdempotencia,
                "a mesma chave ja foi usada com outro pedido", existente.OperationId);
        // The sequence 0 is never used, because repeats skip Iniciar.
        return new Registro(existente, true, 0);
    }

    private MarcaDeTempo Marca(IdentidadeDoHub identidade)
        => MarcaDeTempo.Agora(journal.Relogio, identidade.FusoDaLoja, relogio.Desvio);

    /// <summary>
    /// Version 7 GUIDs are time-ordered, so ids sort roughly by creation time.
    /// </summary>
    private static string NovoId() => Guid.CreateVersion7().ToString();
    private sealed record Registro(TentativaTef Tentativa, bool Repetido, long Sequencia);
}
