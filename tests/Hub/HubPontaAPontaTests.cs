/*
 * Runs the store hub end to end through its local API. A class fixture starts a test cloud and a
 * test E1_Connect server on loopback, builds the Conector with Program.Construir pointing at both,
 * and pairs it once with a random code. All tests share that paired connector and its data folder,
 * so each test takes a new terminal id from Caixa and new idempotency keys to keep operations
 * apart. TEF operations settle after the POST returns, so results are polled with Esperar. The
 * reconciliation test restarts the connector in the same folder, after which the fixture's Cliente
 * and Hub refer to the new host.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using PelraLia.Agent;
using PelraLia.Agent.Hub;
using PelraLia.Agent.Tef;
using PelraLia.Hub.Journal;
using PelraLia.Stubs;
using Xunit;

namespace PelraLia.Tests.Hub;

/// <summary>
/// O hub da loja de ponta a ponta, pela API local: o Conector de Program.Construir, pareado pelo HospedeDoHub com o
/// stand-in da nuvem (Nuvem.Mapear num servidor de 127.0.0.1), e o ElginTefWeb do Conector falando com o stand-in do
/// E1_Connect (E1Connect.Mapear, em outro servidor de 127.0.0.1).
/// </summary>
public sealed class HubPontaAPontaTests(HubPontaAPontaTests.ConectorPareado conector) : IClassFixture<HubPontaAPontaTests.ConectorPareado>
{
    [Fact]
    public async Task OPareamentoDeixaOHubPronto()
    {
        var estado = (await conector.Cliente.GetFromJsonAsync<JsonObject>("/v1/hub/estado"))!;

        Assert.Equal("READY", (string)estado["state"]!);
        // The test expects the store to be named after the pairing code without its hyphen: code
        // ABCD-EFGH gives Loja ABCDEFGH.
        Assert.Equal("Loja " + conector.Codigo.Replace("-", ""), (string)estado["hub"]!["storeName"]!);
        Assert.Equal(conector.Hub.Identidade!.HubId, (string)estado["hub"]!["hubId"]!);
    }

    [Fact]
    public async Task AVendaAprovadaImprimeAViaDoCliente()
    {
        var (status, aceita) = await Pedir(Venda(Caixa(), "10.00"));

        // Waits for customerReceiptPrinted, since printing can finish after the POST has returned.
        var venda = await Esperar(Id(aceita), o => (bool)o["customerReceiptPrinted"]!);
        Assert.Equal(HttpStatusCode.Accepted, status);
        Assert.Equal("CONFIRMED", (string)venda["state"]!);
        Assert.NotNull((string?)venda["transaction"]!["nsu"]);
        Assert.NotNull((string?)venda["transaction"]!["authorizationCode"]);
        // The receipt is a file in the connector's printer folder whose name contains the
        // operationId.
        var via = Assert.Single(Directory.GetFiles(Path.Combine(conector.Pasta, "impressoras", Nuvem.Impressora), $"*{Id(aceita)}*"));
        Assert.Contains("VIA DO CLIENTE", File.ReadAllText(via));
    }

    [Fact]
    public async Task AMesmaChaveDevolveAMesmaOperacaoCom200()
    {
        var pedido = Venda(Caixa(), "300.00", "CREDIT_INSTALLMENTS", 3, "ISSUER");

        var (primeiro, aceita) = await Pedir(pedido, "chave-parcelado-1");
        // Both calls send the key chave-parcelado-1 with the same body: the first gets 202, the
        // repeat gets 200 with the same operationId.
        var (repetido, mesma) = await Pedir(pedido, "chave-parcelado-1");

        Assert.Equal((HttpStatusCode.Accepted, HttpStatusCode.OK), (primeiro, repetido));
        Assert.Equal(Id(aceita), Id(mesma));
        var venda = await Esperar(Id(aceita), o => (string)o["state"]! == "CONFIRMED");
        Assert.Equal((3, "ISSUER"), ((int)venda["transaction"]!["installments"]!, (string)venda["transaction"]!["financing"]!));
    }

    [Fact]
    public async Task AVendaNegadaFicaNegada()
    {
        var (_, aceita) = await Pedir(Venda(Caixa(), "66.66", "CREDIT"));

        var venda = await Esperar(Id(aceita), o => (string)o["state"]! == "DENIED");
        Assert.Null(venda["transaction"]!["authorizationCode"]);
    }

    [Fact]
    public async Task OCancelamentoDeUmaVendaAprovada()
    {
        var caixa = Caixa();
        var (_, aceita) = await Pedir(Venda(caixa, "20.00"));
        // The cancellation is sent only once the sale is confirmed and its sync is ACKNOWLEDGED.
        var venda = await Esperar(Id(aceita), o => (string)o["state"]! == "CONFIRMED" && (string?)o["sync"]?["state"] == "ACKNOWLEDGED");

        // The cancellation points at the sale through paymentId, set to the sale's operationId.
        var (status, pedido) = await Pedir(new { kind = "CANCELLATION", terminalId = caixa, paymentId = Id(aceita), managerAuthorizationId = "gerente-1" });

        Assert.Equal(HttpStatusCode.Accepted, status);
        var cancelamento = await Esperar(Id(pedido), o => (string)o["state"]! == "CONFIRMED");
        Assert.Equal("CANCELLATION", (string)cancelamento["kind"]!);
        Assert.Equal((string)venda["transaction"]!["nsu"]!, (string)cancelamento["original"]!["nsu"]!);
    }

    [Fact]
    public async Task OCorpoForaDoContratoDa400()
    {
        var (status, problema) = await Pedir(new { kind = "SALE", amount = "1,00" });

        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Equal("validation_failed", (string)problema["code"]!);
    }

    [Fact]
    public async Task AListaDoCaixaMostraOQueEstaEmAberto()
    {
        var caixa = Caixa();
        var (_, aceita) = await Pedir(Venda(caixa, "88.88"));

        // Read right after the request, while the sale is still open.
        var aberta = await Lista(caixa);
        await Esperar(Id(aceita), o => (string)o["state"]! == "CONFIRMED" && (string?)o["sync"]?["state"] == "ACKNOWLEDGED");

        Assert.Equal(Id(aceita), Id((JsonObject)Assert.Single(aberta)!));
        // Once the sale is confirmed and acknowledged, it no longer appears in the terminal's
        // list; terminal=caixa-1 is answered with 400.
        Assert.Empty(await Lista(caixa));
        Assert.Equal(HttpStatusCode.BadRequest, (await conector.Cliente.GetAsync("/v1/hub/tef/operacoes?terminal=caixa-1")).StatusCode);
    }

    [Fact]
    public async Task OGerenteDecideOTefDesconhecido()
    {
        var (_, aceita) = await Pedir(Venda(Caixa(), "77.77"));
        var desconhecida = await Esperar(Id(aceita), o => (string)o["state"]! == "UNKNOWN");

        var (status, decidida) = await Pedir(new { decision = "GIVE_UP", reason = "o cliente pagou em dinheiro", managerAuthorizationId = "gerente-1" },
            rota: $"/v1/hub/tef/operacoes/{Id(aceita)}/resolucao");

        // The sale was left UNKNOWN with failure code recovery_not_found; a manager's GIVE_UP on
        // the resolution route moves it to ABANDONED with 200.
        Assert.Equal("recovery_not_found", (string)desconhecida["failure"]!["code"]!);
        Assert.Equal((HttpStatusCode.OK, "ABANDONED"), (status, (string)decidida["state"]!));
    }

    [Fact]
    public async Task ANuvemReconheceOsComandosEAsPendenciasZeram()
    {
        var (_, aceita) = await Pedir(Venda(Caixa(), "30.00"));
        await Esperar(Id(aceita), o => (string)o["state"]! == "CONFIRMED" && (string?)o["sync"]?["state"] == "ACKNOWLEDGED");

        // Reads the operation's sync commands straight from the hub's journal, in local_sequence
        // order.
        var comandos = await conector.Hub.Hub!.Journal.Ler(c => Sql.Consultar(c, null,
            "select operation_type, estado, status_do_ack from comando_sync where operation_id = $op order by local_sequence",
            r => (r.GetString(0), r.GetString(1), r.GetString(2)), ("$op", Id(aceita))));

        Assert.Equal(new[] { ("tef.iniciar", "ACKNOWLEDGED", "applied"), ("tef.concluir", "ACKNOWLEDGED", "applied") }, comandos);
        Assert.Equal(0, (int)(await conector.Cliente.GetFromJsonAsync<JsonObject>("/v1/hub/estado"))!["pending"]!["unacknowledgedCommands"]!);
    }

    [Fact]
    public async Task AReconciliacaoFechaAVendaQueOReinicioCortou()
    {
        // The NSU from before this sale, so a change shows the pinpad approved this one.
        var antes = await conector.UltimoNsuNoE1();
        var (_, aceita) = await Pedir(Venda(Caixa(), "88.88", "CREDIT"));
        // Aprovada no pinpad, e o E1_Connect ainda não respondeu.
        var noPinpad = await conector.UltimoNsuNoE1();
        // Polls every 50 ms for up to 5 s until the last NSU changes; the delay is the loop's
        // update step.
        for (var limite = DateTime.UtcNow.AddSeconds(5); noPinpad == antes && DateTime.UtcNow < limite; await Task.Delay(50))
            noPinpad = await conector.UltimoNsuNoE1();

        // The restart cuts the operation after E1_Connect already holds the approval, and the new
        // host has to settle it on its own.
        await conector.Reiniciar();

        var venda = await Esperar(Id(aceita), o => (string)o["state"]! == "CONFIRMED");
        Assert.Equal("o hub perguntou ao agente", (string)venda["reason"]!);
        Assert.Equal(noPinpad, (string)venda["transaction"]!["nsu"]!);
    }

    /// <summary>
    /// A new GUID on every call, so no two tests share a terminal on the shared connector.
    /// </summary>
    private static string Caixa() => Guid.NewGuid().ToString();

    private static string Id(JsonObject operacao) => (string)operacao["operationId"]!;

    private static object Venda(string caixa, string valor, string forma = "DEBIT", int? parcelas = null, string? financiamento = null) =>
        new { kind = "SALE", terminalId = caixa, saleId = Guid.NewGuid().ToString(), amount = valor, form = forma, installments = parcelas, financing = financiamento };

    /// <summary>
    /// Posts to the operations route unless another route is given, with the caller's
    /// Idempotency-Key or a fresh one, and returns the status code with the JSON body.
    /// </summary>
    private async Task<(HttpStatusCode, JsonObject)> Pedir(object corpo, string? chave = null, string rota = "/v1/hub/tef/operacoes")
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, rota) { Content = JsonContent.Create(corpo) };
        pedido.Headers.Add("Idempotency-Key", chave ?? "chave-" + Guid.NewGuid());
        using var resposta = await conector.Cliente.SendAsync(pedido);
        return (resposta.StatusCode, (await resposta.Content.ReadFromJsonAsync<JsonObject>())!);
    }

    private async Task<JsonArray> Lista(string caixa) =>
        (JsonArray)(await conector.Cliente.GetFromJsonAsync<JsonObject>($"/v1/hub/tef/operacoes?terminal={caixa}"))!["items"]!;

    /// <summary>Pergunta pela operação até a condição valer, por no máximo 15 s.</summary>
    private async Task<JsonObject> Esperar(string operationId, Func<JsonObject, bool> condicao)
    {
        // The condition is checked before the deadline, so the last read still counts; on timeout
        // the assertion message carries that read's JSON.
        for (var limite = DateTime.UtcNow.AddSeconds(15); ; await Task.Delay(50))
        {
            var operacao = (await conector.Cliente.GetFromJsonAsync<JsonObject>($"/v1/hub/tef/operacoes/{operationId}"))!;
            if (condicao(operacao)) return operacao;
            Assert.True(DateTime.UtcNow < limite, "a operacao parou em " + operacao.ToJsonString());
        }
    }

    /// <summary>O Conector pareado da classe: a nuvem e o E1_Connect de mentira e a pasta de dados ficam de um teste
    /// para o outro; <see cref="Reiniciar"/> sobe outro Conector na mesma pasta.</summary>
    public sealed class ConectorPareado : IAsyncLifetime
    {
        private const string Origem = "https://caixa.example";

        private WebApplication _nuvem = null!;
        private WebApplication _e1 = null!;
        private WebApplication _app = null!;

        /// <summary>
        /// Kept across tests and across Reiniciar, so the restarted connector finds what the first
        /// one wrote.
        /// </summary>
        public string Pasta { get; } = Directory.CreateTempSubdirectory("pelralia-ponta-").FullName;

        /// <summary>
        /// Eight characters from a 31-character alphabet, with a hyphen before the fifth, as in
        /// ABCD-EFGH; Next(31) covers every index of that alphabet.
        /// </summary>
        public string Codigo { get; } = string.Concat(Enumerable.Range(0, 8).Select(i => (i == 4 ? "-" : "") + "ABCDEFGHJKMNPQRSTUVWXYZ23456789"[Random.Shared.Next(31)]));

        public HttpClient Cliente { get; private set; } = null!;

        /// <summary>
        /// Resolved from the current host, so after Reiniciar it is the new host's HospedeDoHub.
        /// </summary>
        public HospedeDoHub Hub => _app.Services.GetRequiredService<HospedeDoHub>();

        public async Task InitializeAsync()
        {
            // The cloud and E1_Connect servers start first because Subir reads their bound URLs,
            // which with port 0 are known only after start.
            _nuvem = Servidor();
            Nuvem.Mapear(_nuvem, [Codigo]);
            _e1 = Servidor();
            E1Connect.Mapear(_e1);
            await Task.WhenAll(_nuvem.StartAsync(), _e1.StartAsync());
            await Subir();
            // Pairs with the same code the cloud was mapped with, once for the whole class.
            await Hub.ParearAsync(Codigo);
        }

        /// <summary>O nsuTerminal do ultimo_retorno do E1_Connect.</summary>
        public async Task<string?> UltimoNsuNoE1()
        {
            using var http = new HttpClient();
            // Takes resultado.tef.nsuTerminal from E1_Connect's last-result route.
            var ultimo = await http.GetFromJsonAsync<JsonObject>(_e1.Urls.First() + "/tef/v1/ultimo_retorno");
            return (string?)ultimo!["resultado"]!["tef"]!["nsuTerminal"];
        }

        public async Task Reiniciar()
        {
            await Parar();
            await Subir();
            // Waits for the new hub's startup to finish before the test continues.
            await Hub.Partida;
        }

        public async Task DisposeAsync()
        {
            await Parar();
            await _nuvem.DisposeAsync();
            await _e1.DisposeAsync();
            // Pooled SQLite connections can keep the database files open, so the pools are cleared
            // before the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(Pasta, recursive: true);
        }

        private async Task Subir()
        {
            int porta;
            // Binds to port 0 to get a free loopback port and releases it so Kestrel can bind it.
            using (var livre = new TcpListener(IPAddress.Loopback, 0))
            {
                livre.Start();
                porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            }
            _app = Program.Construir(new ConfiguracaoDoAgente
            {
                Porta = porta, PastaDeDados = Pasta, Origens = [Origem], Hub = new ConfiguracaoDoHub { Nuvem = _nuvem.Urls.First() },
                Tef = new OpcoesDoElginTefWeb { Endereco = new Uri(_e1.Urls.First() + "/tef/v1/") },
            });
            await _app.StartAsync();
            Cliente = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{porta}") };
            Cliente.DefaultRequestHeaders.Add("Origin", Origem);
        }

        private static WebApplication Servidor()
        {
            var construtor = WebApplication.CreateSlimBuilder();
            // Port 0 lets Kestrel pick a free loopback port.
            construtor.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0));
            construtor.Logging.ClearProviders();
            return construtor.Build();
        }

        private async Task Parar()
        {
            // Disposes the current client and host; Subir replaces both on restart.
            Cliente.Dispose();
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
