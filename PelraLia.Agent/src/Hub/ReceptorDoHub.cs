using System.Text.Json;
using PelraLia.Agent.Tef;
using PelraLia.Hub.Agente;
using PelraLia.Hub.Tef;

namespace PelraLia.Agent.Hub;

/// <summary>O Conector num Hub: o componente entrega o resultado, o
/// coordenador confere e firma, a confirmação firmada volta. A recusa do
/// Hub que o canal conhece volta ao TEF com o código do canal.</summary>
public sealed class ReceptorDoHub : IReceptorDeResultadosTef
{
    /// <summary>O tempo que o agente espera pelo Hub antes de desistir da
    /// entrega.</summary>
    public static readonly TimeSpan LimitePadraoDaEntrega = TimeSpan.FromSeconds(45);

    private readonly Func<OperacaoNoAgente, CancellationToken, Task<ConfirmacaoAoAgente>> _receber;

    public TimeSpan LimiteDaEntrega { get; }

    public ReceptorDoHub(CoordenadorTef coordenador, TimeSpan? limiteDaEntrega = null)
        : this((o, ct) => coordenador.ReceberResultadoDoAgente(o, ct), limiteDaEntrega)
    {
    }

    internal ReceptorDoHub(
        Func<OperacaoNoAgente, CancellationToken, Task<ConfirmacaoAoAgente>> receber,
        TimeSpan? limiteDaEntrega = null)
    {
        _receber = receber;
        LimiteDaEntrega = limiteDaEntrega ?? LimitePadraoDaEntrega;
    }

    /// <summary>
    /// A Hub refusal with no mapped channel code, a timeout, or a cancellation propagates
    /// unchanged.
    /// </summary>
    public async Task<DeviceResultAck> EntregarAsync(DeviceOperationView resultado, CancellationToken cancelamento)
    {
        ConfirmacaoAoAgente confirmacao;
        try
        {
            // WaitAsync caps the wait at LimiteDaEntrega (45 s by default), but the Hub call
            // itself is not stopped when the limit passes.
            confirmacao = await _receber(AgenteEmProcesso.ParaOHub(resultado), cancelamento)
                .WaitAsync(LimiteDaEntrega, cancelamento);
        }
        catch (RecusaDoHub r) when (CodigoNoCanal(r.Codigo) is { } recusado)
        { throw new RecusaDoResultadoPeloHub(recusado, r.Message); }

        // The fields are read by their wire names and cast without checks, so a confirmation
        // missing deviceOperationId, state or acknowledgedAt throws here.
        var json = confirmacao.ParaJson();
        return new DeviceResultAck(
            (string)json["deviceOperationId"]!,
            JsonSerializer.Deserialize<DeviceOperationState>(
                System.Text.Json.Nodes.JsonValue.Create((string)json["state"]!)!, CanalHubAgente.Json),
            DateTimeOffset.Parse((string)json["acknowledgedAt"]!,
                System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returning null for any other code makes the catch filter false, so that refusal leaves as
    /// the original RecusaDoHub.
    /// </summary>
    private static string? CodigoNoCanal(CodigoDaRecusa codigo) => codigo switch
    {
        // A operação não existe onde o Hub procurou.
        CodigoDaRecusa.NaoEncontrada => "not_found",
        // O resultado entregue não bate com o que o Hub já tem.
        CodigoDaRecusa.ResultadoDivergente => "result_conflict",
        // O que o agente mandou não passou na validação do Hub.
        CodigoDaRecusa.PedidoInvalido => "validation_failed",
        _ => null,
    };
}
