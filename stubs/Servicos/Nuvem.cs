// Stand-in for the PelraLia cloud, which is not on this machine. It serves what the Hub calls through
// NuvemDoPareamentoHttp and NuvemDoHubHttp, all POST with a JSON body, and keeps its state in memory:
//   v1/hub/pareamento     {code, publicKey, keyAlgorithm, computerName, conectorVersion, protocolVersion}
//                         -> {hubId, tenantId, storeId, storeName, storeTimeZone, pairedAt}; each given code pairs once
//   v1/hub/token/desafio  {hubId} -> {challengeId, nonce}
//   v1/hub/token          {hubId, challengeId, signature} -> {token, expiresAt}; the signature (ECDSA P-256, SHA-256,
//                         r||s, base64url) over "pelralia:hub-token:v1\n{hubId}\n{challengeId}\n{nonce}" is checked
//                         with the public key received at pairing
//   v1/hub/comandos       Bearer token; the command envelope -> {idempotencyKey, payloadHash, operationId,
//                         localSequence, status: applied|replayed, data}; the same key with the same hash replays;
//                         an accepted tef.iniciar names the till's receipt printer, "Impressora"
//   v1/hub/relato         Bearer token; the report -> {}
// Every answer carries serverTime (and the Date header); every refusal is {code, message, serverTime}.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PelraLia.Stubs;

public static class Nuvem
{
    public const string Proposito = "pelralia:hub-token:v1";
    /// <summary>A impressora do caixa que cada tef.iniciar aceito nomeia: a que o stand-in das impressoras cria numa pasta vazia.</summary>
    public const string Impressora = "Impressora";
    public static readonly TimeSpan VidaDoDesafio = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan VidaDoToken = TimeSpan.FromMinutes(15);

    private sealed record Hub(string HubId, string TenantId, string LojaId, byte[] ChavePublica);
    private sealed record Desafio(string HubId, string Nonce, DateTimeOffset VenceEm);
    private sealed record Token(string HubId, DateTimeOffset VenceEm);
    private sealed record Comando(string PayloadHash, JsonObject Data);

    private static readonly Lock Trava = new();
    private static readonly string TenantId = Guid.CreateVersion7().ToString();
    private static readonly HashSet<string> Codigos = [];
    private static readonly Dictionary<string, Hub> Hubs = [];
    private static readonly Dictionary<string, Desafio> Desafios = [];
    private static readonly Dictionary<string, Token> Tokens = [];
    private static readonly Dictionary<string, Comando> Comandos = [];
    /// <summary>O valor pedido em cada tef.iniciar, por pagamento.</summary>
    private static readonly Dictionary<string, string> Valores = [];
    /// <summary>As vendas aprovadas (tef.concluir APPROVED), por pagamento: o original de um cancelamento.</summary>
    private static readonly Dictionary<string, JsonObject> Aprovadas = [];

    public static void Mapear(WebApplication app, IReadOnlyCollection<string> codigosDePareamento)
    {
        lock (Trava)
            foreach (var codigo in codigosDePareamento)
                Codigos.Add(Normalizar(codigo));

        var hub = app.MapGroup("/v1/hub");
        hub.MapPost("/pareamento", (JsonObject corpo) => Parear(corpo));
        hub.MapPost("/token/desafio", (JsonObject corpo) => PedirDesafio(corpo));
        hub.MapPost("/token", (JsonObject corpo) => TrocarPorToken(corpo));
        hub.MapPost("/comandos", (HttpRequest pedido, JsonObject corpo) => Receber(pedido, corpo));
        hub.MapPost("/relato", (HttpRequest pedido, JsonObject corpo) =>
        {
            lock (Trava)
            {
                if (HubDoToken(pedido) is null) return Recusa(401, "hub_token_invalid", "token ausente, desconhecido ou vencido");
                return Resposta(new JsonObject());
            }
        });
    }

    private static IResult Parear(JsonObject corpo)
    {
        var chave = Base64Url(Texto(corpo, "publicKey"));
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(chave ?? throw new CryptographicException(), out _);
            if (ecdsa.KeySize != 256) throw new CryptographicException();
        }
        catch (CryptographicException)
        {
            return Recusa(422, "validation_failed", "publicKey: uma chave ECDSA P-256 (SubjectPublicKeyInfo em base64url)");
        }
        lock (Trava)
        {
            var codigo = Normalizar(Texto(corpo, "code") ?? "");
            if (!Codigos.Remove(codigo)) return Recusa(400, "pairing_code_invalid", "codigo invalido, vencido ou ja usado");
            var novo = new Hub(Guid.CreateVersion7().ToString(), TenantId, Guid.CreateVersion7().ToString(), chave!);
            Hubs[novo.HubId] = novo;
            return Resposta(new JsonObject
            {
                ["hubId"] = novo.HubId,
                ["tenantId"] = novo.TenantId,
                ["storeId"] = novo.LojaId,
                ["storeName"] = "Loja " + codigo,
                ["storeTimeZone"] = "America/Sao_Paulo",
                ["pairedAt"] = Agora(),
            });
        }
    }

    private static IResult PedirDesafio(JsonObject corpo)
    {
        lock (Trava)
        {
            var hubId = Texto(corpo, "hubId");
            if (hubId is null || !Hubs.ContainsKey(hubId)) return Recusa(404, "hub_not_found", "hub desconhecido");
            var id = Guid.CreateVersion7().ToString();
            var nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Desafios[id] = new Desafio(hubId, nonce, DateTimeOffset.UtcNow + VidaDoDesafio);
            return Resposta(new JsonObject { ["challengeId"] = id, ["nonce"] = nonce });
        }
    }

    private static IResult TrocarPorToken(JsonObject corpo)
    {
        lock (Trava)
        {
            var hubId = Texto(corpo, "hubId");
            var id = Texto(corpo, "challengeId");
            // A challenge is used once, right or wrong.
            if (hubId is null || id is null || !Desafios.Remove(id, out var desafio)
                || desafio.HubId != hubId || desafio.VenceEm < DateTimeOffset.UtcNow || !Hubs.TryGetValue(hubId, out var dono))
                return Recusa(401, "challenge_invalid", "desafio desconhecido, vencido ou de outro hub");

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(dono.ChavePublica, out _);
            var texto = string.Join("\n", Proposito, hubId, id, desafio.Nonce);
            if (Base64Url(Texto(corpo, "signature")) is not { } assinatura
                || !ecdsa.VerifyData(Encoding.UTF8.GetBytes(texto), assinatura, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return Recusa(401, "signature_invalid", "a assinatura do desafio nao confere com a chave do hub");

            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            var venceEm = DateTimeOffset.UtcNow + VidaDoToken;
            Tokens[token] = new Token(hubId, venceEm);
            return Resposta(new JsonObject { ["token"] = token, ["expiresAt"] = venceEm.ToString("O") });
        }
    }

    private static IResult Receber(HttpRequest pedido, JsonObject envelope)
    {
        lock (Trava)
        {
            if (HubDoToken(pedido) is null) return Recusa(401, "hub_token_invalid", "token ausente, desconhecido ou vencido");
            if (envelope["protocolVersion"]?.ToString() != "1") return Recusa(400, "protocol_unsupported", "protocolVersion: so a 1");
            if (envelope["schemaVersion"]?.ToString() != "1") return Recusa(400, "schema_unsupported", "schemaVersion: so a 1");
            var chave = Texto(envelope, "idempotencyKey");
            var hash = Texto(envelope, "payloadHash");
            var op = Texto(envelope, "operationId");
            var tipo = Texto(envelope, "operationType");
            if (chave is null || hash is null || op is null || tipo is null || envelope["payload"] is not JsonObject payload)
                return Recusa(422, "validation_failed", "o envelope precisa de idempotencyKey, payloadHash, operationId, operationType e payload");

            string status;
            if (Comandos.TryGetValue(chave, out var guardado))
            {
                if (guardado.PayloadHash != hash) return Recusa(409, "idempotency_conflict", "a mesma idempotencyKey com outro payload");
                status = "replayed";
            }
            else
            {
                if (Aplicar(op, tipo, payload) is not { } data) return Recusa(422, "validation_failed", $"operationType desconhecido: {tipo}");
                guardado = Comandos[chave] = new Comando(hash, data);
                status = "applied";
            }
            return Resposta(new JsonObject
            {
                ["idempotencyKey"] = chave,
                ["payloadHash"] = hash,
                ["operationId"] = op,
                ["localSequence"] = envelope["localSequence"]?.DeepClone(),
                ["status"] = status,
                ["data"] = guardado.Data.DeepClone(),
            });
        }
    }

    /// <summary>O resultado de um comando novo, guardado sob a chave dele.</summary>
    private static JsonObject? Aplicar(string op, string tipo, JsonObject payload)
    {
        switch (tipo)
        {
            case "tef.iniciar":
                if (Texto(payload, "amount") is { } valor) Valores[op] = valor;
                return new JsonObject { ["accepted"] = true, ["payment"] = new JsonObject { ["id"] = op, ["status"] = "PENDING",
                    ["receiptPrinter"] = new JsonObject { ["printerName"] = Impressora, ["paperWidthMm"] = 80 } } };
            case "tef.cancelamento.iniciar":
                // The original is the approved sale this cloud recorded; an unknown one is refused.
                return Texto(payload, "paymentId") is { } pagamento && Aprovadas.TryGetValue(pagamento, out var original)
                    ? new JsonObject { ["accepted"] = true, ["cancellation"] = new JsonObject { ["original"] = original.DeepClone() } }
                    : new JsonObject
                    {
                        ["accepted"] = false,
                        ["refusal"] = new JsonObject { ["code"] = "payment_not_cancellable", ["message"] = "o pagamento nao e uma venda TEF aprovada aqui" },
                    };
            case "tef.concluir" or "tef.cancelamento.concluir":
                var desfecho = Texto(payload, "outcome");
                if (tipo == "tef.concluir" && desfecho == "APPROVED" && payload["transaction"] is JsonObject t
                    && Texto(t, "nsu") is { } nsu && Texto(t, "providerLocalDateTime") is { } dataHora
                    && (Texto(t, "amount") ?? Valores.GetValueOrDefault(op)) is { } total)
                    Aprovadas[op] = new JsonObject { ["nsu"] = nsu, ["amount"] = total, ["providerLocalDateTime"] = dataHora };
                // An unknown outcome stays with the cloud as a pendency until the manager resolves it.
                return new JsonObject { ["pendency"] = desfecho == "UNKNOWN" ? new JsonObject { ["kind"] = "UNKNOWN_RESULT" } : null };
            case "tef.pendencia.resolver":
                return new JsonObject { ["pendency"] = null };
            default:
                return null;
        }
    }

    private static Hub? HubDoToken(HttpRequest pedido)
    {
        var cabecalho = pedido.Headers.Authorization.ToString();
        return cabecalho.StartsWith("Bearer ", StringComparison.Ordinal)
            && Tokens.TryGetValue(cabecalho["Bearer ".Length..], out var token) && token.VenceEm > DateTimeOffset.UtcNow
            && Hubs.TryGetValue(token.HubId, out var dono) ? dono : null;
    }

    private static IResult Resposta(JsonObject corpo)
    {
        corpo["serverTime"] = Agora();
        return Results.Json(corpo);
    }

    private static IResult Recusa(int status, string codigo, string mensagem)
        => Results.Json(new JsonObject { ["code"] = codigo, ["message"] = mensagem, ["serverTime"] = Agora() }, statusCode: status);

    private static string Agora() => DateTimeOffset.UtcNow.ToString("O");

    private static string? Texto(JsonObject o, string campo) => o[campo] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>Como o Conector normaliza o codigo digitado: sem hifens nem espacos, em maiusculas.</summary>
    private static string Normalizar(string codigo) => new string([.. codigo.Where(c => !char.IsWhiteSpace(c) && c is not '-')]).ToUpperInvariant();

    private static byte[]? Base64Url(string? texto)
    {
        if (texto is null) return null;
        try { return Convert.FromBase64String(texto.Replace('-', '+').Replace('_', '/').PadRight(texto.Length + (4 - texto.Length % 4) % 4, '=')); }
        catch (FormatException) { return null; }
    }
}
