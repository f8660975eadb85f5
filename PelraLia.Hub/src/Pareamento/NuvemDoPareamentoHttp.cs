using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelraLia.Hub.Pareamento;

/// <summary>
/// A nuvem disse não, ou não disse nada. <see cref="SemResposta"/> separa "a nuvem recusou" de "a nuvem não foi
/// ouvida" (rede, tempo esgotado, HTTP 5xx).
/// </summary>
public sealed class RecusaDaNuvem(string codigo, string mensagem, bool semResposta = false) : Exception(mensagem)
{
    public string Codigo { get; } = codigo;

    public bool SemResposta { get; } = semResposta;
}

/// <summary>
/// As chamadas de pareamento, de token e de relato do contrato v1, sobre o mesmo endereço da nuvem que
/// <see cref="Sincronizacao.NuvemDoHubHttp"/>. Toda resposta traz a hora do servidor (<c>serverTime</c>, ou o
/// cabeçalho Date); toda recusa traz <c>code</c> e <c>message</c>.
/// </summary>
public sealed class NuvemDoPareamentoHttp(HttpClient http) : INuvemDoPareamento
{
    public const string RotaDoPareamento = "v1/hub/pareamento";
    public const string RotaDoDesafio = "v1/hub/token/desafio";
    public const string RotaDoToken = "v1/hub/token";
    public const string RotaDoRelato = "v1/hub/relato";

    public async Task<IdentidadeRecebida> Parear(PedidoDePareamento pedido, CancellationToken ct)
    {
        var (corpo, hora) = await Postar(RotaDoPareamento, new JsonObject
        {
            ["code"] = pedido.Codigo,
            ["publicKey"] = pedido.ChavePublica,
            ["keyAlgorithm"] = ChaveDoHub.Algoritmo,
            ["computerName"] = pedido.NomeDoComputador,
            ["conectorVersion"] = pedido.VersaoDoConector,
            ["protocolVersion"] = pedido.Protocolo,
        }, null, ct);
        return Ler(() => new IdentidadeRecebida(
            Texto(corpo, "hubId"), Texto(corpo, "tenantId"), Texto(corpo, "storeId"),
            Texto(corpo, "storeName"), Texto(corpo, "storeTimeZone"), Hora(Texto(corpo, "pairedAt")), hora));
    }

    public async Task<DesafioDoToken> PedirDesafio(string hubId, CancellationToken ct)
    {
        var (corpo, hora) = await Postar(RotaDoDesafio, new JsonObject { ["hubId"] = hubId }, null, ct);
        return Ler(() => new DesafioDoToken(Texto(corpo, "challengeId"), Texto(corpo, "nonce"), hora));
    }

    public async Task<TokenRecebido> TrocarPorToken(string hubId, string challengeId, string assinatura, CancellationToken ct)
    {
        var (corpo, hora) = await Postar(RotaDoToken, new JsonObject
        {
            ["hubId"] = hubId,
            ["challengeId"] = challengeId,
            ["signature"] = assinatura,
        }, null, ct);
        return Ler(() => new TokenRecebido(Texto(corpo, "token"), Hora(Texto(corpo, "expiresAt")), hora));
    }

    public async Task<DateTimeOffset> Relatar(JsonObject relato, string token, CancellationToken ct)
        => (await Postar(RotaDoRelato, relato, token, ct)).HoraDoServidor;

    private async Task<(JsonObject Corpo, DateTimeOffset HoraDoServidor)> Postar(string rota, JsonObject corpo, string? token, CancellationToken ct)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, rota)
        {
            Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (token is not null)
        {
            pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        try
        {
            using var resposta = await http.SendAsync(pedido, ct);
            var texto = await resposta.Content.ReadAsStringAsync(ct);
            JsonObject? lido = null;
            try { lido = texto.Length == 0 ? null : JsonNode.Parse(texto) as JsonObject; }
            catch (JsonException) { }
            var status = (int)resposta.StatusCode;
            var mensagem = Opcional(lido, "message") ?? $"a nuvem respondeu HTTP {status}";
            // A 5xx comes from the path (gateway, overload), not from a reading of the request: it
            // counts as no answer, as in NuvemObservada.
            if (status >= 500)
            {
                throw new RecusaDaNuvem("cloud_unreachable", mensagem, semResposta: true);
            }
            if (!resposta.IsSuccessStatusCode)
            {
                throw new RecusaDaNuvem(Opcional(lido, "code") ?? status switch
                {
                    401 => "hub_token_invalid",
                    429 => "rate_limited",
                    _ => $"http_{status}",
                }, mensagem);
            }
            if (lido is null)
            {
                throw new RecusaDaNuvem("cloud_response_invalid", $"a nuvem respondeu HTTP {status} sem um objeto JSON");
            }
            var hora = Ler(() => Opcional(lido, "serverTime") is { } s ? Hora(s) : resposta.Headers.Date)
                ?? throw new RecusaDaNuvem("cloud_response_invalid", "a resposta da nuvem nao traz a hora do servidor");
            return (lido, hora);
        }
        catch (HttpRequestException e) { throw new RecusaDaNuvem("cloud_unreachable", $"rede: {e.Message}", semResposta: true); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // As in NuvemDoHubHttp, only a timeout is turned into no answer; the caller's own
            // cancellation propagates.
            throw new RecusaDaNuvem("cloud_unreachable", "tempo esgotado", semResposta: true);
        }
    }

    /// <summary>Lê a resposta; um campo que falta ou fora da forma vira <see cref="RecusaDaNuvem"/>.</summary>
    private static T Ler<T>(Func<T> leitura)
    {
        try { return leitura(); }
        catch (Exception e) when (e is FormatException or InvalidOperationException)
        {
            throw new RecusaDaNuvem("cloud_response_invalid", $"a resposta da nuvem esta fora do contrato: {e.Message}");
        }
    }

    private static string? Opcional(JsonObject? corpo, string campo)
        => corpo?[campo] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string Texto(JsonObject corpo, string campo)
        => Opcional(corpo, campo) ?? throw new FormatException($"falta o campo {campo}");

    private static DateTimeOffset Hora(string texto) => DateTimeOffset.Parse(texto, CultureInfo.InvariantCulture);
}
