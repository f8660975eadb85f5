/*
 * Drives the agent's HTTP API end to end over loopback. Each test first fills its temporary data
 * folder with printer subfolders, the scale choice and the weight file, then calls Subir. Subir
 * builds and starts the host from Program.Construir with folder-backed printers and returns a
 * client that always sends the allowed Origin. Printing tests watch files appear and disappear in
 * the printer folder, scale tests rewrite the weight file between reads, and the guard test varies
 * the Origin and Host headers. DisposeAsync removes the client, the host and the folder, so each
 * test instance starts from an empty folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using PelraLia.Agent;
using PelraLia.Agent.Balanca;
using PelraLia.Agent.Http;
using PelraLia.Agent.Impressao;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace PelraLia.Tests.Agente;

/// <summary>A API do agente como a frente de caixa a chama: o host de Program.Construir numa porta livre de
/// 127.0.0.1, as impressoras em pastas e a balança sobre o arquivo do peso, numa pasta de dados temporária.</summary>
public sealed class RotasDoAgenteTests : IAsyncDisposable
{
    /// <summary>
    /// Listed in Origens and sent as Origin on every request, so the guard lets the default client
    /// through; the guard test sends a different origin to get a refusal.
    /// </summary>
    private const string Origem = "https://caixa.example";
    /// <summary>
    /// Printer name used by every print request; its jobs become files in PastaDaImpressora.
    /// </summary>
    private const string Impressora = "Impressora";

    /// <summary>
    /// Each test instance gets its own data folder, so printers, jobs and scale files never carry
    /// over between tests.
    /// </summary>
    private readonly string _pasta = Directory.CreateTempSubdirectory("pelralia-rotas-").FullName;
    /// <summary>
    /// Stays null until Subir runs; DisposeAsync checks for that, so a test that fails before
    /// starting the host still deletes its folder.
    /// </summary>
    private WebApplication? _app;
    private HttpClient? _cliente;

    private string PastaDaImpressora => Path.Combine(_pasta, "impressoras", Impressora);

    public async ValueTask DisposeAsync()
    {
        _cliente?.Dispose();
        if (_app is not null)
        {
            // The host is stopped and disposed before the folder is deleted, because the host
            // works inside that folder.
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
        Directory.Delete(_pasta, recursive: true);
    }

    /// <summary>Sobe o agente; o que o teste pôs na pasta de dados antes (impressoras, balança) vale.</summary>
    private async Task<HttpClient> Subir()
    {
        int porta;
        // Binding to port 0 lets the OS pick a free loopback port; the listener is released when
        // the using block ends, so Kestrel can bind that same number.
        using (var livre = new TcpListener(IPAddress.Loopback, 0))
        {
            livre.Start();
            porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        }
        var configuracao = new ConfiguracaoDoAgente { Porta = porta, PastaDeDados = _pasta, Origens = [Origem] };
        // Printers come from ImpressorasEmPasta: each subfolder of impressoras is a printer, and
        // each accepted job becomes a file in it.
        _app = Program.Construir(configuracao, impressoras: new ImpressorasEmPasta(configuracao));
        await _app.StartAsync();
        _cliente = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{porta}") };
        // Without this Origin the guard answers 403 origin_not_allowed, as the guard test shows
        // for another origin.
        _cliente.DefaultRequestHeaders.Add("Origin", Origem);
        return _cliente;
    }

    private static async Task<JsonObject> Corpo(HttpResponseMessage resposta) =>
        (await resposta.Content.ReadFromJsonAsync<JsonObject>())!;

    /// <summary>Um PDF de uma página em branco, do tamanho dado em milímetros.</summary>
    private static string Pdf(double larguraMm, double alturaMm)
    {
        var construtor = new PdfDocumentBuilder();
        // PdfPig sizes pages in points, 72 per inch at 25.4 mm per inch: 80 mm gives 80 × 72 /
        // 25.4 ≈ 226.8 points.
        construtor.AddPage(larguraMm * 72 / 25.4, alturaMm * 72 / 25.4);
        return Convert.ToBase64String(construtor.Build());
    }

    [Fact]
    public async Task StatusResponde200()
    {
        var cliente = await Subir();

        var resposta = await cliente.GetAsync("/v1/status");

        Assert.Equal(HttpStatusCode.OK, resposta.StatusCode);
        var status = await Corpo(resposta);
        // The port the agent reports must be the one the test picked, read back from the client's
        // BaseAddress.
        Assert.Equal(("vital-conector", cliente.BaseAddress!.Port), ((string)status["agent"]!, (int)status["port"]!));
        Assert.Equal(ApiDoAgente.Recursos, status["features"]!.AsArray().Select(f => (string)f!));
    }

    [Fact]
    public async Task ImpressorasSaoAsPastas()
    {
        Directory.CreateDirectory(Path.Combine(_pasta, "impressoras", "Termica 80"));
        Directory.CreateDirectory(Path.Combine(_pasta, "impressoras", "Etiquetas"));
        var cliente = await Subir();

        var impressoras = (await Corpo(await cliente.GetAsync("/v1/printers")))["printers"]!.AsArray();

        // The folders were created in the other order, yet the list is expected sorted by name,
        // with only the first entry marked default.
        Assert.Equal(["Etiquetas", "Termica 80"], impressoras.Select(i => (string)i!["name"]!));
        Assert.Equal([true, false], impressoras.Select(i => (bool)i!["isDefault"]!));
        Assert.All(impressoras, i => Assert.Equal("READY", (string)i!["state"]!));
    }

    /// <summary>Para cada rota de impressão: o pedido e um outro pedido com o mesmo jobId, e a extensão do
    /// arquivo na pasta da impressora.</summary>
    public static TheoryData<string, object, object, string> Impressoes()
    {
        var cupom = Pdf(80, 120);
        var etiqueta = Pdf(50, 30);
        // In each case the second request keeps the jobId and changes one field: paper width for
        // print and test-page, copies for label, text for the text route. The text route writes
        // .prn instead of .pdf.
        return new()
        {
            { "/v1/print",
                new { jobId = "SALE_70-6e09c178", printer = Impressora, paperWidthMm = 80, documentName = "Venda 70", pdfBase64 = cupom },
                new { jobId = "SALE_70-6e09c178", printer = Impressora, paperWidthMm = 58, documentName = "Venda 70", pdfBase64 = cupom },
                ".pdf" },
            { "/v1/print/label",
                new { jobId = "ORDER_6-bf937adf", printer = Impressora, documentName = "Etiqueta 6", pdfBase64 = etiqueta, copies = 2 },
                new { jobId = "ORDER_6-bf937adf", printer = Impressora, documentName = "Etiqueta 6", pdfBase64 = etiqueta, copies = 3 },
                ".pdf" },
            { "/v1/test-page",
                new { jobId = "TESTE-0001", printer = Impressora, paperWidthMm = 58 },
                new { jobId = "TESTE-0001", printer = Impressora, paperWidthMm = 80 },
                ".pdf" },
            { "/v1/print/text",
                new { jobId = "VIA-00000042", printer = Impressora, paperWidthMm = 80, documentName = "Via 42", text = "TOTAL 10,00", cut = true },
                new { jobId = "VIA-00000042", printer = Impressora, paperWidthMm = 80, documentName = "Via 42", text = "TOTAL 11,00", cut = true },
                ".prn" },
        };
    }

    [Theory]
    [MemberData(nameof(Impressoes))]
    public async Task ImprimeUmaVezPorJobId(string rota, object pedido, object outro, string extensao)
    {
        var cliente = await Subir();

        // The first request for a jobId gets 202 Accepted and leaves exactly one file, whose name
        // ends in the jobId plus the route's extension.
        var novo = await cliente.PostAsJsonAsync(rota, pedido);
        var jobId = (string)(await Corpo(novo))["jobId"]!;
        Assert.Equal(HttpStatusCode.Accepted, novo.StatusCode);
        Assert.EndsWith(jobId + extensao, Assert.Single(Directory.GetFiles(PastaDaImpressora)));

        // A página de teste traz a hora com segundos no PDF: a repetição vem noutro segundo.
        if (rota == "/v1/test-page") await Task.Delay(1100);
        // Resending the identical body gets 200 OK with the same jobId and writes no second file.
        var repetido = await cliente.PostAsJsonAsync(rota, pedido);
        Assert.Equal(HttpStatusCode.OK, repetido.StatusCode);
        Assert.Equal(jobId, (string)(await Corpo(repetido))["jobId"]!);

        // The same jobId with one field changed gets 409 with code idempotency_conflict, and the
        // folder still holds only the first request's file.
        var conflito = await cliente.PostAsJsonAsync(rota, outro);
        Assert.Equal(HttpStatusCode.Conflict, conflito.StatusCode);
        Assert.Equal("idempotency_conflict", (string)(await Corpo(conflito))["code"]!);
        Assert.Single(Directory.GetFiles(PastaDaImpressora));
    }

    [Fact]
    public async Task TrabalhoAcompanhadoECancelado()
    {
        var cliente = await Subir();
        var pdf = Pdf(80, 120);
        await cliente.PostAsJsonAsync("/v1/print", new { jobId = "SALE_71-entregue", printer = Impressora, paperWidthMm = 80, documentName = "Venda 71", pdfBase64 = pdf });
        await cliente.PostAsJsonAsync("/v1/print", new { jobId = "SALE_72-cancelado", printer = Impressora, paperWidthMm = 80, documentName = "Venda 72", pdfBase64 = pdf });

        // Sends GET or DELETE to the job's route and returns its state field; for DELETE that is
        // the state after the cancel attempt.
        async Task<string> Estado(HttpMethod metodo, string jobId) =>
            (string)(await Corpo(await cliente.SendAsync(new HttpRequestMessage(metodo, $"/v1/print/{jobId}"))))["state"]!;

        // While the job's file is still in the folder, the job reports QUEUED.
        Assert.Equal("QUEUED", await Estado(HttpMethod.Get, "SALE_71-entregue"));
        // a impressora leva o arquivo da pasta: o trabalho foi entregue, e cancelar depois não muda isso
        File.Delete(Directory.GetFiles(PastaDaImpressora, "*SALE_71-entregue.pdf").Single());
        Assert.Equal("DELIVERED", await Estado(HttpMethod.Get, "SALE_71-entregue"));
        // Cancelling a job that was already delivered leaves it DELIVERED.
        Assert.Equal("DELIVERED", await Estado(HttpMethod.Delete, "SALE_71-entregue"));

        // Cancelling a queued job removes its file; the folder is then empty because the first
        // job's file was already deleted.
        Assert.Equal("CANCELLED", await Estado(HttpMethod.Delete, "SALE_72-cancelado"));
        Assert.Empty(Directory.GetFiles(PastaDaImpressora));
        Assert.Equal("CANCELLED", await Estado(HttpMethod.Get, "SALE_72-cancelado"));

        // An unknown jobId gets 404 for both reading and cancelling.
        Assert.Equal(HttpStatusCode.NotFound, (await cliente.GetAsync("/v1/print/NAO-EXISTE-1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await cliente.DeleteAsync("/v1/print/NAO-EXISTE-1")).StatusCode);
    }

    [Fact]
    public async Task PedidoInvalidoListaTodosOsProblemas()
    {
        var cliente = await Subir();

        // Every field is rejected at once: jobId curto, a blank printer, width 70, an empty name,
        // and text that is not base64.
        var resposta = await cliente.PostAsJsonAsync("/v1/print",
            new { jobId = "curto", printer = " ", paperWidthMm = 70, documentName = "", pdfBase64 = "nao e base64!" });

        Assert.Equal(HttpStatusCode.BadRequest, resposta.StatusCode);
        var problema = await Corpo(resposta);
        Assert.Equal("validation_failed", (string)problema["code"]!);
        // The message joins one "field: problem" entry per field with "; ", in this field order,
        // so every problem comes back in a single response.
        Assert.Equal(["jobId", "printer", "paperWidthMm", "documentName", "pdfBase64"],
            ((string)problema["message"]!).Split("; ").Select(p => p.Split(':')[0]));
        Assert.Empty(Directory.GetFiles(PastaDaImpressora));
    }

    [Fact]
    public async Task BalancaLeOPesoDoArquivo()
    {
        // The scale choice file sets port COM1 and protocol TOLEDO; the weight file's text is what
        // /v1/scale/read reports, so the test changes readings by rewriting it.
        File.WriteAllText(Path.Combine(_pasta, EscolhaDaBalanca.NomeDoArquivo), """{ "porta": "COM1", "protocolo": "TOLEDO" }""");
        var peso = Path.Combine(_pasta, PortasSeriaisSimuladas.ArquivoDoPeso);
        File.WriteAllText(peso, "1.250");
        var cliente = await Subir();

        var balanca = await Corpo(await cliente.GetAsync("/v1/scale"));
        Assert.True((bool)balanca["configured"]!);
        Assert.Equal("COM1", (string)balanca["port"]!);
        Assert.Equal("TOLEDO", (string)balanca["protocol"]!);

        var lida = await cliente.GetAsync("/v1/scale/read");
        Assert.Equal(HttpStatusCode.OK, lida.StatusCode);
        var leitura = await Corpo(lida);
        // The text 1.250 reads as 1.25 kg and is flagged stable.
        Assert.Equal(1.25m, (decimal)leitura["weight"]!);
        Assert.Equal("kg", (string)leitura["unit"]!);
        Assert.True((bool)leitura["stable"]!);

        // Each display text that is not a usable weight gets 409 with its own code: zero,
        // negative, or prefixed with instavel. Each read passes timeoutMs=500.
        foreach (var (mostrado, codigo) in new[] { ("0", "scale_zero"), ("-0.300", "scale_negative"), ("instavel 1.250", "scale_unstable") })
        {
            File.WriteAllText(peso, mostrado);
            var recusa = await cliente.GetAsync("/v1/scale/read?timeoutMs=500");
            Assert.Equal(HttpStatusCode.Conflict, recusa.StatusCode);
            Assert.Equal(codigo, (string)(await Corpo(recusa))["code"]!);
        }
    }

    [Fact]
    public async Task GuardaRecusaOrigemEHostDeFora()
    {
        var cliente = await Subir();

        var aceita = await cliente.GetAsync("/v1/status");
        // An allowed origin is echoed back in Access-Control-Allow-Origin.
        Assert.Equal(Origem, aceita.Headers.GetValues("Access-Control-Allow-Origin").Single());

        var deFora = new HttpRequestMessage(HttpMethod.Get, "/v1/status");
        deFora.Headers.Add("Origin", "https://mal.example");
        var origem = await cliente.SendAsync(deFora);
        Assert.Equal(HttpStatusCode.Forbidden, origem.StatusCode);
        Assert.Equal("origin_not_allowed", (string)(await Corpo(origem))["code"]!);

        var religado = new HttpRequestMessage(HttpMethod.Get, "/v1/status");
        religado.Headers.Host = $"mal.example:{cliente.BaseAddress!.Port}";
        var host = await cliente.SendAsync(religado);
        Assert.Equal(HttpStatusCode.Forbidden, host.StatusCode);
        Assert.Equal("host_not_allowed", (string)(await Corpo(host))["code"]!);
    }
}
