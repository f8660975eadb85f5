using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelraLia.Agent.Hub;
using PelraLia.Hub.ApiLocal;
using PelraLia.Hub.Tef;

namespace PelraLia.Agent.Http;

/// <summary>
/// As rotas da API local que o hub da loja serve: as operações TEF e o
/// estado local do hub. Elas só falam com o <see cref="HospedeDoHub"/>.
/// </summary>
public static class RotasDoHub
{
    /// <summary>O maior corpo de pedido que esta API aceita.</summary>
    public const int CorpoNoMaximo = 64 * 1024;

    /// <summary>Mapeia as rotas no Conector, ao lado do que já serve ali.</summary>
    public static void Mapear(WebApplication app)
    {
        // The category name is spelled out so the route errors log under this class even though
        // the class is static.
        var log = app.Services.GetRequiredService<ILoggerFactory>()
            .CreateLogger("PelraLia.Agent.Http.RotasDoHub");

        app.MapPost("/v1/hub/tef/operacoes",
            (HttpContext contexto, HospedeDoHub hub) => Responder(log, async () =>
            {
                var pedido = ApiLocalDoHub.LerPedidoDeOperacao(
                    await LerCorpoAsync(contexto), Chave(contexto));
                // A new operation answers 202 and a repeat of a known one answers 200, with the
                // same body shape.
                var (corpo, novo) = await hub.PedirAsync(pedido);
                return Json(corpo, novo ? 202 : 200);
            }));

        app.MapGet("/v1/hub/tef/operacoes/{operationId}",
            (string operationId, HospedeDoHub hub) => Responder(log, async () =>
            {
                // An id that is not a UUID v7 never reaches the hub and gets the same 404 as an
                // unknown operation.
                var corpo = ApiLocalDoHub.EUuidV7(operationId)
                    ? await hub.OperacaoAsync(operationId)
                    : null;
                return corpo is null ? NaoEncontrada() : Json(corpo, 200);
            }));

        app.MapGet("/v1/hub/tef/operacoes",
            (HttpContext contexto, HospedeDoHub hub) => Responder(log, async () =>
            {
                var terminal = contexto.Request.Query["terminal"].ToString();
                // The open list is always per till; a missing or malformed terminal is a 400,
                // never the list of every till.
                if (!ApiLocalDoHub.EUuid(terminal))
                    return Problema(400, "validation_failed",
                        "terminal: o id do caixa, UUID em minusculas",
                        ["terminal: o id do caixa, UUID em minusculas"]);
                return Json(await hub.EmAbertoAsync(terminal), 200);
            }));

        app.MapPost("/v1/hub/tef/operacoes/{operationId}/resolucao",
            (string operationId, HttpContext contexto, HospedeDoHub hub) => Responder(log, async () =>
            {
                // A malformed id answers 404 before the body is read, so a bad id never turns into
                // a validation error.
                if (!ApiLocalDoHub.EUuidV7(operationId))
                    return NaoEncontrada();
                var decisao = ApiLocalDoHub.LerResolucao(operationId,
                    await LerCorpoAsync(contexto), Chave(contexto));
                return Json(await hub.ResolverAsync(decisao), 200);
            }));

        app.MapGet("/v1/hub/estado",
            (HospedeDoHub hub) => Responder(log,
                async () => Json(await hub.EstadoLocalAsync(), 200)));
    }

    private static async Task<IResult> Responder(
        ILogger log, Func<Task<IResult>> rota)
    {
        try
        {
            return await rota();
        }
        catch (PedidoLocalInvalido erro)
        {
            // A missing Idempotency-Key puts its own problem text as the message; every other
            // shape error gets the generic prefix plus the exception message.
            return Problema(400, erro.Codigo,
                erro.Codigo == "idempotency_key_required"
                    ? erro.Problemas[0]
                    : "o pedido nao tem a forma do contrato: " + erro.Message,
                erro.Problemas);
        }
        catch (RecusaDoHub recusa)
        {
            // Hub refusals map to their status and code through the shared translation, so this
            // route and the hub agree on the codes.
            var (status, codigo, detalhes) = ApiLocalDoHub.Traduzir(recusa);
            return Problema(status, codigo, recusa.Message, detalhes);
        }
        catch (HubIndisponivel erro)
        {
            // An unavailable hub already carries the status, code and details to answer with.
            return Problema(erro.Recusa.Status, erro.Recusa.Codigo,
                erro.Message, erro.Recusa.Linhas);
        }
        // O Conector está fechando: o pedido foi cancelado ou o que ele usava
        // foi descartado na hora.
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
        {
            // A shutdown answers 503 tef_unavailable with the reason of a hub going down (recovering)
            // instead of logging a 500.
            return Problema(503, "tef_unavailable", "o Conector esta fechando",
                [ApiLocalDoHub.Texto(MotivoDeTefIndisponivel.Recuperando)]);
        }
        catch (Exception e)
        {
            // Only unexpected failures are logged; the contract errors above are normal answers.
            log.LogError(e, "hub da loja: a rota falhou");
            return Problema(500, "internal_error",
                "o hub da loja falhou: " + e.Message, null);
        }
    }

    /// <summary>
    /// O corpo do pedido como JSON, recusado quando passa de
    /// <see cref="CorpoNoMaximo"/> ou não é JSON.
    /// </summary>
    private static async Task<JsonNode?> LerCorpoAsync(HttpContext contexto)
    {
        var declarado = contexto.Request.ContentLength;
        // A declared length over the cap is refused before anything is read; chunked bodies have
        // no length and rely on the server limit below.
        if (declarado > CorpoNoMaximo)
            throw CorpoGrandeDemais();

        var limite = contexto.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The limit can only be set before the body starts being read, when the feature is still
        // writable.
        if (limite is { IsReadOnly: false })
            limite.MaxRequestBodySize = CorpoNoMaximo;

        try
        {
            // An empty body is not JSON and ends up as the same validation_failed.
            return await JsonNode.ParseAsync(contexto.Request.Body,
                cancellationToken: contexto.RequestAborted);
        }
        catch (JsonException)
        {
            throw new PedidoLocalInvalido("validation_failed",
                ["o corpo nao e JSON"]);
        }
        catch (BadHttpRequestException erro) when (erro.StatusCode == StatusCodes.Status413RequestEntityTooLarge)
        {
            // O Kestrel segurou o corpo antes de o conector olhar: a mesma
            // recusa, pelo mesmo corpo e pelo mesmo código.
            throw CorpoGrandeDemais();
        }
    }

    /// <summary>
    /// With 64 * 1024 the message reads "64 KB".
    /// </summary>
    private static PedidoLocalInvalido CorpoGrandeDemais() =>
        new("validation_failed",
            [$"o corpo passa de {CorpoNoMaximo / 1024} KB"]);

    /// <summary>
    /// A header sent twice counts as absent, so two different keys cannot both be accepted.
    /// </summary>
    private static string? Chave(HttpContext contexto) =>
        contexto.Request.Headers.TryGetValue("Idempotency-Key", out var valores)
        && valores.Count == 1
            ? valores[0]
            : null;

    private static IResult NaoEncontrada() =>
        Problema(404, "not_found", "operacao TEF desconhecida neste hub", null);

    /// <summary>
    /// The body is written as already-serialized text so the status and UTF-8 content type are
    /// exactly these.
    /// </summary>
    private static IResult Json(JsonObject corpo, int status) =>
        Results.Content(
            corpo.ToJsonString(),
            "application/json; charset=utf-8", statusCode: status);

    private static IResult Problema(
        int status, string codigo, string mensagem, IReadOnlyList<string>? detalhes = null) =>
        Json(ApiLocalDoHub.Problema(codigo, mensagem, detalhes), status);
}
