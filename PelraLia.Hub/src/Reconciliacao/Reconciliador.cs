/*
 * Runs once after a restart to bring open TEF attempts and the sync queue back to a settled state.
 * It first checks the journal's integrity and asks the agent for its pending recoveries, then
 * moves each attempt still in Created, Started or AwaitingCustomer to an outcome or lists it as
 * waiting for the cloud. Next, it prints customer receipts that were never printed. It then puts
 * in-flight sync commands back in the queue and processes it. Only after all of this does it call
 * Liberar on the coordinator, and it returns a report of what it found.
 */
using PelraLia.Hub.Agente;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Sincronizacao;
using PelraLia.Hub.Tef;
using PelraLia.Hub.Relogio;

namespace PelraLia.Hub.Reconciliacao;

/// <summary>
/// Volta o hub ao mundo depois de um encerramento de qualquer espécie.
/// </summary>
public sealed class Reconciliador
{
    private readonly JournalDeNegocio _journal;
    private readonly CoordenadorTef _coordenador;
    private readonly IClienteDoAgente _agente;
    private readonly Sincronizador _sincronizador;
    private readonly VigiaDoRelogio _relogio;

    public Reconciliador(
        JournalDeNegocio journal,
        CoordenadorTef coordenador,
        IClienteDoAgente agente,
        Sincronizador sincronizador,
        VigiaDoRelogio relogio)
    {
        _journal = journal;
        _coordenador = coordenador;
        _agente = agente;
        _sincronizador = sincronizador;
        _relogio = relogio;
    }

    public async Task<RelatorioDaReconciliacao> Executar(CancellationToken ct = default)
    {
        await _journal.ConferirIntegridade();

        RecuperacaoDoAgente? doAgente = null;
        // Any exception is swallowed, including cancellation, which leaves doAgente null. That
        // null later makes every AwaitingCustomer attempt close as Unknown without asking the
        // agent.
        try { doAgente = await _agente.RecuperarPendencias(ct); } catch { /* sem rede: o TEF segue adiante */ }

        var fechadas = new List<(string OperationId, EstadoDaTentativa Estado)>();
        var esperando = new List<string>();

        foreach (var t in await _journal.Ler(c => RepositorioTef.ListarPorEstado(c, null,
            EstadoDaTentativa.Created, EstadoDaTentativa.Started, EstadoDaTentativa.AwaitingCustomer)))
        {
            switch (t.Estado)
            {
                case EstadoDaTentativa.Created:
                    // A Created attempt closes only if the synchronizer has a stored outcome for
                    // its /iniciar. The state put in the report is read back from the coordinator
                    // after it applies that outcome.
                    var antecedente = await _sincronizador.DesfechoGravadoDoIniciar(t.OperationId);
                    if (antecedente is not null)
                    {
                        await _coordenador.AoReconhecerIniciar(t.OperationId, antecedente);
                        fechadas.Add((t.OperationId, (await _coordenador.Obter(t.OperationId)).Estado));
                    }
                    else
                    {
                        // O /iniciar voltará com a resposta da nuvem. Não inventa NoEffect.
                        esperando.Add(t.OperationId);
                    }
                    break;
                case EstadoDaTentativa.Started:
                    // O agente nunca recebeu a ordem.
                    fechadas.Add((t.OperationId, (await _coordenador.Encerrar(t.OperationId, EstadoDaTentativa.Started,
                            EstadoDaTentativa.FailedNoEffect,
                            new CodigoEMensagem(Vocabulario.Falha.HubDesistiu, "o hub reiniciou antes de ordenar ao agente"), "reconciliacao")).Estado));
                    break;
                default: // AwaitingCustomer
                    // The bool tells PerguntarAoAgente whether the agent's recovery call
                    // succeeded.
                    fechadas.Add((t.OperationId, (await PerguntarAoAgente(t, doAgente is not null, ct)).Estado));
                    break;
            }
        }

        // Impressões da via do cliente que a queda cortou.
        var paraImprimir = await _journal.Ler(c => RepositorioTef.ListarPorEstado(c, null, EstadoDaTentativa.Confirmed)
            .Where(t => t.Tipo == TipoDeOperacaoTef.Venda && t.TrabalhoDaViaDoCliente is null
                        && t.Impressora is not null && t.Registro?.ViaDoCliente is not null).ToList());
        // Reprints only confirmed sale attempts that have a printer, a customer receipt and no
        // print job recorded yet.
        foreach (var t in paraImprimir)
        {
            await _coordenador.ImprimirViaDoCliente(t, ct, true);
        }

        // Commands that were in flight at shutdown go back to the queue first, so ProcessarFila
        // resends them together with the rest. The count it returns becomes ComandosReenviados.
        await _sincronizador.DevolverAFilaOQueEstavaNoAr();
        var reenviados = await _sincronizador.ProcessarFila(ct);

        // Liberar is reached only if every earlier step completes, because an exception from the
        // journal, the coordinator or the synchronizer ends Executar before this line.
        _coordenador.Liberar();

        return new RelatorioDaReconciliacao
        {
            AgenteRespondeu = doAgente is not null,
            DoAgente = doAgente,
            Fechadas = fechadas,
            EsperandoANuvem = esperando,
            ComandosReenviados = reenviados,
            Relogio = _relogio.Situacao
        };
    }

    /// <summary>
    /// Decides the outcome of an attempt left waiting for the customer. No recovery from the agent
    /// gives Unknown, and so does a query that throws. A null reply gives FailedNoEffect, and an
    /// operation still in progress gives Unknown. Any other reply is passed to RegistrarDesfecho as
    /// the real outcome.
    /// </summary>
    private async Task<TentativaTef> PerguntarAoAgente(TentativaTef t, bool agenteRespondeu, CancellationToken ct)
    {
        // Sem resposta do agente não há desfecho que ganhar.
        if (!agenteRespondeu)
        {
            return await _coordenador.Encerrar(t.OperationId, EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.Unknown,
                new CodigoEMensagem(Vocabulario.Falha.AgenteSemResposta, "o agente nao respondeu na partida do Conector"), "reconciliacao");
        }

        OperacaoNoAgente? operacao;
        try { operacao = await _agente.ConsultarTef(t.DeviceOperationId, ct); }
        catch { return await _coordenador.Encerrar(t.OperationId, EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.Unknown,
            new CodigoEMensagem(Vocabulario.Falha.AgenteSemResposta, "o agente nao respondeu sobre esta operacao"), "reconciliacao"); }

        // A null reply is treated as proof that the agent never received the order.
        if (operacao is null)
        {
            return await _coordenador.Encerrar(t.OperationId, EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.FailedNoEffect,
                new CodigoEMensagem(Vocabulario.Falha.AgenteNaoRecebeu, "a ordem nao chegou ao agente: nada foi ao pinpad"), "reconciliacao");
        }
        if (operacao.EmCurso)
        {
            return await _coordenador.Encerrar(t.OperationId, EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.Unknown,
                new CodigoEMensagem(Vocabulario.Falha.SemDesfechoNaRecuperacao, "depois da recuperacao do agente, a operacao continuava sem desfecho"), "reconciliacao");
        }
        // Only here does the agent's own result decide the attempt's state.
        return await _coordenador.RegistrarDesfecho(operacao, ct, false, true);
    }
}
