/*
 * Exercises the Sincronizador and TokenDoHub against a real journal. Each HTTP call goes through
 * an in-memory handler that turns a request into a canned response. A synchronizer test enqueues a
 * concluded sale, runs ProcessarFila once against a given responder, and reads back the single
 * comando_sync row for that operation. The token test simulates the pairing cloud. It verifies the
 * hub's challenge signature with the exported public key and counts challenges and cloud replies
 * to show caching and invalidation.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Journal;
using PelraLia.Hub.Pareamento;
using PelraLia.Hub.Relogio;
using PelraLia.Hub.Sincronizacao;
using PelraLia.Hub.Tef;
using Xunit;

namespace PelraLia.Tests.Hub;

/// <summary>
/// O Sincronizador e o TokenDoHub sobre um journal de verdade (SQLCipher numa pasta temporaria); so a nuvem e de
/// mentira, atras de NuvemDoHubHttp e NuvemDoPareamentoHttp.
/// </summary>
public sealed class SincronizacaoTests : IAsyncLifetime
{
    /// <summary>
    /// Shared clock watcher over system time, handed to every Sincronizador built in a test.
    /// </summary>
    private readonly VigiaDoRelogio _relogio = new(TimeProvider.System);
    private JournalDeTeste _hub = null!;

    /// <summary>
    /// Each test gets a fresh journal through IAsyncLifetime, and DisposeAsync closes it.
    /// </summary>
    public async Task InitializeAsync() => _hub = await JournalDeTeste.Abrir();

    public Task DisposeAsync()
    {
        _hub.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task UmaFalhaPassageiraVoltaARetentativa()
    {
        var op = await VendaConcluida("APPROVED");

        // A 503 counts as transient. The command is expected in RETRYING with one attempt and no
        // ack time.
        await Sincronizador(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)).ProcessarFila();

        var (estado, tentativas, _, ackEm) = await Comando(op);
        Assert.Equal(("RETRYING", 1L), (estado, tentativas));
        Assert.Null(ackEm);
    }

    [Fact]
    public async Task UmaRecusaDefinitivaMataOComando()
    {
        var op = await VendaConcluida("APPROVED");

        // A 422 carrying validation_failed is a definitive refusal, so the command is expected to
        // end DEAD.
        await Sincronizador(_ => Json(HttpStatusCode.UnprocessableEntity, new JsonObject { ["code"] = "validation_failed", ["message"] = "payload" }))
            .ProcessarFila();

        Assert.Equal("DEAD", (await Comando(op)).Estado);
    }

    [Fact]
    public async Task APendenciaDaNuvemSobreUmDesfechoLevadoVoltaAConferir()
    {
        var op = await VendaConcluida("APPROVED");

        // The cloud applies the command but reports an UNKNOWN_RESULT pendency on an attempt
        // already Confirmed. The command goes to CONFLICT_REVIEW and the attempt reopens as
        // Unknown, recording the cloud's code.
        await Sincronizador(Ack(new JsonObject { ["kind"] = "UNKNOWN_RESULT" })).ProcessarFila();

        Assert.Equal("CONFLICT_REVIEW", (await Comando(op)).Estado);
        var tentativa = await _hub.Journal.Ler(c => RepositorioTef.Ler(c, null, op))!;
        Assert.Equal(EstadoDaTentativa.Unknown, tentativa!.Estado);
        Assert.Equal("UNKNOWN_RESULT", tentativa.ConferirPelaNuvem);
    }

    [Fact]
    public async Task OTokenAssinaODesafioEFicaGuardado()
    {
        using var chave = ChaveDoHub.Gerar();
        using var publica = ECDsa.Create();
        publica.ImportSubjectPublicKeyInfo(Base64Url(chave.ChavePublica), out _);
        var desafios = 0;
        // Requests to a path ending in /desafio count a challenge and return the fixed id c1 and
        // nonce n1. Any other request must carry a signature over TextoDoDesafio(hubId, c1, n1) in
        // fixed-field r||s form. A valid one yields token t-N, where N is the challenge count, and
        // an invalid one yields 401.
        var nuvem = new NuvemDoPareamentoHttp(Cliente(pedido =>
        {
            var corpo = JsonNode.Parse(pedido.Content!.ReadAsStringAsync().Result)!;
            var agora = DateTimeOffset.UtcNow;
            if (pedido.RequestUri!.AbsolutePath.EndsWith("/desafio"))
            {
                desafios++;
                return Json(HttpStatusCode.OK, new JsonObject { ["challengeId"] = "c1", ["nonce"] = "n1", ["serverTime"] = agora.ToString("O") });
            }
            var texto = ChaveDoHub.TextoDoDesafio(_hub.Identidade.HubId, "c1", "n1");
            var valida = publica.VerifyData(Encoding.UTF8.GetBytes(texto), Base64Url((string)corpo["signature"]!),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return valida
                ? Json(HttpStatusCode.OK, new JsonObject { ["token"] = "t-" + desafios, ["expiresAt"] = agora.AddMinutes(10).ToString("O"), ["serverTime"] = agora.ToString("O") })
                : Json(HttpStatusCode.Unauthorized, new JsonObject { ["code"] = "hub_signature_invalid" });
        }));
        var ouvidas = 0;
        // AoOuvirANuvem counts every cloud reply. One fetch makes two calls, the challenge and the
        // token.
        var token = new TokenDoHub(nuvem, chave, _hub.Identidade.HubId, TimeProvider.System) { AoOuvirANuvem = (_, _, _) => ouvidas++ };

        Assert.Equal("t-1", await token.Obter(default));
        Assert.Equal("t-1", await token.Obter(default));
        // The second Obter returns the cached t-1 without touching the cloud, so it stays at one
        // challenge and two replies.
        Assert.Equal((1, 2), (desafios, ouvidas));
        // Invalidar drops the cached token. The next Obter runs a new challenge, the counter
        // reaches 2, and the token becomes t-2.
        token.Invalidar();
        Assert.Equal("t-2", await token.Obter(default));
    }

    /// <summary>Uma venda aprovada no journal, com a conclusão na fila (o envelope que a câmara grava).</summary>
    private Task<string> VendaConcluida(string desfecho) => _hub.Journal.Escrever((c, tx) =>
    {
        // Inside one write transaction, the sale is walked through Started, AwaitingCustomer and
        // Confirmed, and a TefConcluir command with the given outcome is queued. The returned
        // operation id is what Comando and RepositorioTef.Ler look up.
        var marca = MarcaDeTempo.Agora(TimeProvider.System, _hub.Identidade.FusoDaLoja, null);
        var op = JournalDeTeste.Venda(c, tx, Guid.NewGuid().ToString(), marca,
            EstadoDaTentativa.Started, EstadoDaTentativa.AwaitingCustomer, EstadoDaTentativa.Confirmed);
        FilaDeComandos.Enfileirar(c, tx, _hub.Identidade, Guid.NewGuid().ToString(), op, TiposDeComando.TefConcluir,
            new JsonObject { ["outcome"] = desfecho }, marca);
        return op;
    });

    /// <summary>
    /// Single throws if the operation has no comando_sync row or more than one.
    /// </summary>
    private Task<(string Estado, long Tentativas, string? StatusDoAck, string? AckEm)> Comando(string op) => _hub.Journal.Ler(c =>
        Sql.Consultar(c, null, "select estado, tentativas, status_do_ack, ack_em_utc from comando_sync where operation_id = $op",
            l => (l.GetString(0), l.GetInt64(1), Sql.Texto(l, "status_do_ack"), Sql.Texto(l, "ack_em_utc")), ("$op", op)).Single());

    /// <summary>
    /// Builds a new synchronizer per call with a fixed token, so no pairing flow runs. Only the
    /// cloud responder differs.
    /// </summary>
    private Sincronizador Sincronizador(Func<HttpRequestMessage, HttpResponseMessage> nuvem)
        => new(_hub.Journal, new NuvemDoHubHttp(Cliente(nuvem)), new TokenFixo(), _relogio);

    /// <summary>A nuvem que guarda o comando: devolve a chave e o hash do envelope, com a pendência dada.</summary>
    private static Func<HttpRequestMessage, HttpResponseMessage> Ack(JsonObject? pendencia = null) => pedido =>
    {
        var envelope = JsonNode.Parse(pedido.Content!.ReadAsStringAsync().Result)!;
        return Json(HttpStatusCode.OK, new JsonObject
        {
            ["idempotencyKey"] = (string?)envelope["idempotencyKey"],
            ["payloadHash"] = (string?)envelope["payloadHash"],
            ["status"] = "applied",
            ["data"] = new JsonObject { ["pendency"] = pendencia },
            ["serverTime"] = DateTimeOffset.UtcNow.ToString("O"),
        });
    };

    private static HttpResponseMessage Json(HttpStatusCode status, JsonObject corpo)
        => new(status) { Content = new StringContent(corpo.ToJsonString(), Encoding.UTF8, "application/json") };

    /// <summary>
    /// The base address lets the clients' relative paths resolve. The host is never contacted.
    /// </summary>
    private static HttpClient Cliente(Func<HttpRequestMessage, HttpResponseMessage> nuvem)
        => new(new NuvemDeMentira(nuvem)) { BaseAddress = new Uri("http://nuvem.teste/") };

    /// <summary>
    /// Maps - and _ back to + and /, then pads with = to a multiple of 4. Length 43 gives (4 - 3) %
    /// 4 = 1 pad. Length 44 gives (4 - 0) % 4 = 0 pads.
    /// </summary>
    private static byte[] Base64Url(string texto)
        => Convert.FromBase64String(texto.Replace('-', '+').Replace('_', '/').PadRight(texto.Length + (4 - texto.Length % 4) % 4, '='));

    private sealed class NuvemDeMentira(Func<HttpRequestMessage, HttpResponseMessage> responder) : HttpMessageHandler
    {
        /// <summary>
        /// Answers synchronously with whatever the responder builds and never opens a connection.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(responder(request));
    }
}
