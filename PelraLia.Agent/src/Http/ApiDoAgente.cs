using System.Text.RegularExpressions;

namespace PelraLia.Agent.Http;

/// <summary>O contrato da API do Vital Conector.
///
/// O conector converte o pedido do PDV no protocolo da impressora e entrega na
/// fila do Windows; não importa qual sistema pediu.</summary>
public static partial class ApiDoAgente
{
    /// <summary>O PDF não passa desse tamanho: até 10 MB.</summary>
    public const int PdfNoMaximo = 10 * 1024 * 1024;

    /// <summary>O texto cru tem que caber num bloco (até 16000 caracteres).</summary>
    public const int TextoNoMaximo = 16000;

    /// <summary>Os recursos que este conector anuncia no status.</summary>
    public const string RecursoEtiqueta = "label";
    public const string RecursoBalanca = "scale";

    /// <summary>Sem <c>timeoutMs</c> na leitura, o conector espera a balança por esse tempo.</summary>
    public const int EsperaDaBalancaPadraoMs = 3000;
    public const int EsperaDaBalancaNoMaximoMs = 10000;
    public const string UnidadeDoPeso = "kg";

    /// <summary>O bruto cabe com folga (bytes como <c>ST,GS,+    0.250kg</c>),
    /// mas uma balança mandando lixo não enche a resposta.</summary>
    public const int BrutoDaPesagemNoMaximo = 120;

    /// <summary>O máximo de cópias de uma etiqueta numa chamada.</summary>
    public const int CopiasNoMaximo = 99;

    public static readonly IReadOnlyList<string> Recursos = [RecursoEtiqueta, RecursoBalanca];

    /// <summary>Registra as rotas no app.</summary>
    public static void Mapear(WebApplication app, ConfiguracaoDoAgente configuracao)
    {
        var versao = Versao.Numero;

        app.MapGet("/v1/status", () => new AgentStatusView(
            Agent: "vital-conector",
            Version: versao,
            Machine: Environment.MachineName,
            Port: configuracao.Porta,
            Features: Recursos));

        app.MapGet("/v1/printers", (Impressao.IImpressoras impressoras) => new LocalPrintersView(
            impressoras.Listar().Select(Ver).ToList()));

        app.MapPost("/v1/print", async (PrintRequest pedido, Trabalhos.RegistroDeTrabalhos registro, CancellationToken cancelamento) =>
        {
            var problemas = Validar(pedido.JobId, pedido.Printer, pedido.PaperWidthMm);
            // The document is read even when the job fields already failed, so one 400 lists every
            // problem at once; pdf may be null only when problems is non-empty.
            var pdf = LerDocumento(pedido.DocumentName, pedido.PdfBase64, problemas);
            if (problemas.Count > 0)
                return Recusa(400, "validation_failed", string.Join("; ", problemas));

            // PaperWidthMm is non-null here because Validar rejected anything but 58 or 80.
            return await Imprimir(registro, pedido.JobId, pedido.Printer, pedido.PaperWidthMm!.Value,
                pedido.DocumentName.Trim(), pdf, cancelamento);
        });

        // Etiqueta: o PDF tem o tamanho da etiqueta, então a impressora não reescala. Com
        // `copies`, o mesmo PDF sai várias vezes numa chamada só (o PDF tem que ser o de UMA
        // etiqueta); sem `copies`, sai uma.
        app.MapPost("/v1/print/label", async (PrintLabelRequest pedido, Trabalhos.RegistroDeTrabalhos registro, CancellationToken cancelamento) =>
        {
            // Labels skip the paper width check, since the PDF already carries the label size.
            var problemas = ValidarTrabalho(pedido.JobId, pedido.Printer);
            var pdf = LerDocumento(pedido.DocumentName, pedido.PdfBase64, problemas);
            // A missing copies passes this pattern and later becomes 1; 0, negatives and anything
            // above 99 are refused.
            if (pedido.Copies is < 1 or > CopiasNoMaximo)
                problemas.Add($"copies: de 1 a {CopiasNoMaximo}");

            if (problemas.Count > 0)
                return Recusa(400, "validation_failed", string.Join("; ", problemas));

            // pdf is non-null here: LerDocumento only returns null after adding a problem, which
            // returns 400 above.
            return await Responder(() => registro.ImprimirEtiquetaAsync(pedido.JobId, pedido.Printer,
                pedido.DocumentName.Trim(), pdf!, pedido.Copies ?? 1, cancelamento));
        });

        // Página de teste feita aqui, para o botão de testar não depender do PDV; passa
        // pelo mesmo registro de trabalhos e por isso tem o mesmo estado, a mesma
        // idempotência e o mesmo motivo de erro que um trabalho pedido por /v1/print.
        app.MapPost("/v1/test-page", async (TestPageRequest pedido, Trabalhos.RegistroDeTrabalhos registro, CancellationToken cancelamento) =>
        {
            var problemas = Validar(pedido.JobId, pedido.Printer, pedido.PaperWidthMm);
            if (problemas.Count > 0)
                return Recusa(400, "validation_failed", string.Join("; ", problemas));

            // The PDF carries the time of the test, so a repeat of the same page is answered from the
            // job it repeats; another printer or width goes on to the registry's conflict.
            if (registro.Obter(pedido.JobId) is { Formato: Trabalhos.FormatoDoTrabalho.Pdf, Documento: "Teste de impressao" } feito
                && feito.LarguraPapelMm == pedido.PaperWidthMm
                && feito.Impressora.ToUpperInvariant() == pedido.Printer!.ToUpperInvariant())
                return await Responder(() => Task.FromResult((feito, false)));

            // The test PDF is built only after validation, so a bad request never generates one.
            var pdf = Impressao.PdfDeTeste.Gerar(
                pedido.Printer, pedido.PaperWidthMm!.Value, DateTimeOffset.Now, Environment.MachineName);
            return await Imprimir(registro, pedido.JobId, pedido.Printer, pedido.PaperWidthMm.Value,
                "Teste de impressao", pdf, cancelamento);
        });

        // Texto cru para impressoras térmicas: o texto é impresso como recebido, com ou sem
        // corte. O mesmo registro e a mesma idempotência das demais.
        app.MapPost("/v1/print/text", async (PrintTextRequest pedido, Trabalhos.RegistroDeTrabalhos registro, CancellationToken cancelamento) =>
        {
            var problemas = Validar(pedido.JobId, pedido.Printer, pedido.PaperWidthMm);
            if (string.IsNullOrWhiteSpace(pedido.DocumentName) || pedido.DocumentName.Length > 120)
                problemas.Add("documentName: obrigatorio, ate 120 caracteres");
            // IsNullOrEmpty rather than IsNullOrWhiteSpace: text made only of spaces or line feeds
            // is accepted as printable content.
            if (string.IsNullOrEmpty(pedido.Text) || pedido.Text.Length > TextoNoMaximo)
                problemas.Add($"text: obrigatorio, ate {TextoNoMaximo} caracteres");
            // Cut has no default; the caller must choose, and a missing value is a validation
            // problem.
            if (pedido.Cut is null)
                problemas.Add("cut: true ou false");

            if (problemas.Count > 0)
                return Recusa(400, "validation_failed", string.Join("; ", problemas));

            return await Responder(() => registro.ImprimirTextoAsync(pedido.JobId, pedido.Printer,
                pedido.PaperWidthMm!.Value, pedido.DocumentName.Trim(), pedido.Text, pedido.Cut!.Value, cancelamento));
        });

        // ——— balança no Windows: este conector lê a balança do computador do caixa.
        app.MapGet("/v1/scale", (Balanca.IBalanca balanca) =>
        {
            var cfg = balanca.Configurada;
            return cfg is null
                ? new ScaleView(false, null, null, null)
                : new ScaleView(true, cfg.Porta, cfg.Protocolo, cfg.Rotulo);
        });

        app.MapGet("/v1/scale/read", async (int? timeoutMs, Balanca.IBalanca balanca, CancellationToken cancelamento) =>
        {
            // A missing timeoutMs passes this check and the read waits EsperaDaBalancaPadraoMs
            // (3000 ms); 0 or more than 10000 is refused.
            if (timeoutMs is < 1 or > EsperaDaBalancaNoMaximoMs)
                return Recusa(400, "validation_failed", $"timeoutMs: de 1 a {EsperaDaBalancaNoMaximoMs}");

            var cfg = balanca.Configurada;
            // Configuration is checked before reading, so an unconfigured computer answers 409
            // without touching a port.
            if (cfg is null)
                return Recusa(409, "scale_not_configured",
                    "nenhuma balança configurada neste computador — configure no painel do Vital Conector");

            try
            {
                var pesagem = await balanca.PesarAsync(
                    TimeSpan.FromMilliseconds(timeoutMs ?? EsperaDaBalancaPadraoMs), cancelamento);
                switch (pesagem.Estado)
                {
                    case Balanca.EstadoDaPesagem.Estavel:
                        // o bruto vai junto, cortado, para quem quiser conferir o quadro da balança
                        var bruto = pesagem.Bruto.Length > BrutoDaPesagemNoMaximo
                            ? pesagem.Bruto[..BrutoDaPesagemNoMaximo]
                            : pesagem.Bruto;
                        return Results.Ok(new ScaleReadingView(
                            Weight: pesagem.PesoKg,
                            Unit: UnidadeDoPeso,
                            Stable: true,
                            At: DateTimeOffset.Now,
                            Port: cfg.Porta,
                            Protocol: cfg.Protocolo,
                            Raw: bruto));
                    case Balanca.EstadoDaPesagem.Zero:
                        return Recusa(409, "scale_zero", "a balança está em zero: ponha a mercadoria no prato");
                    case Balanca.EstadoDaPesagem.Negativo:
                        return Recusa(409, "scale_negative",
                            $"a balança está negativa ({pesagem.PesoKg:0.###} kg): tare de novo com o prato vazio");
                    // Over capacity maps to 503 like an unavailable scale, while zero, negative
                    // and unstable readings are 409 because weighing again can succeed.
                    case Balanca.EstadoDaPesagem.AcimaDaCapacidade:
                        return Recusa(503, "scale_unavailable",
                            "a balança indica peso acima da capacidade dela");
                    default:
                        return Recusa(409, "scale_unstable",
                            "a balança não estabilizou no tempo pedido: pese de novo");
                }
            }
            catch (Balanca.FalhaDaBalanca falha)
            {
                // Only the "scale_unavailable" code becomes 503; every other scale failure code is
                // reported as 409 with its own code.
                return Recusa(falha.Codigo == "scale_unavailable" ? 503 : 409, falha.Codigo, falha.Message);
            }
        });

        // Lookup and cancel take any jobId string without the regex; an unknown id is 404 either
        // way.
        app.MapGet("/v1/print/{jobId}", (string jobId, Trabalhos.RegistroDeTrabalhos registro) =>
            registro.Reler(jobId) is { } visto
                ? Results.Ok(Ver(visto))
                : Recusa(404, "job_not_found", "trabalho desconhecido neste agente"));

        app.MapDelete("/v1/print/{jobId}", (string jobId, Trabalhos.RegistroDeTrabalhos registro) =>
            registro.Cancelar(jobId) is { } cancelado
                ? Results.Ok(Ver(cancelado))
                : Recusa(404, "job_not_found", "trabalho desconhecido neste agente"));
    }

    private static List<string> Validar(string jobId, string impressora, int? largura)
    {
        var problemas = ValidarTrabalho(jobId, impressora);
        // Only 58 and 80 mm pass; null, too, fails this pattern.
        if (largura is not (58 or 80))
            problemas.Add("paperWidthMm: 58 ou 80");
        return problemas;
    }

    private static List<string> ValidarTrabalho(string jobId, string impressora)
    {
        var problemas = new List<string>();
        // Example: "BLOCKS-SALE_70-6e09c178" passes; a 7-character id or one with a space fails.
        if (jobId is null || !IdDeTrabalho().IsMatch(jobId))
            problemas.Add("jobId: 8 a 120 caracteres entre letras, numeros, ':', '.', '_' e '-'");
        if (string.IsNullOrWhiteSpace(impressora) || impressora.Length > 256)
            problemas.Add("printer: o nome da impressora, ate 256 caracteres");
        return problemas;
    }

    private static byte[]? LerDocumento(string? nome, string? pdfBase64, List<string> problemas)
    {
        // The length limit is checked before trimming, while callers store the trimmed name.
        if (string.IsNullOrWhiteSpace(nome) || nome.Length > 120)
            problemas.Add("documentName: obrigatorio, ate 120 caracteres");
        if (string.IsNullOrEmpty(pdfBase64))
        {
            problemas.Add("pdfBase64: obrigatorio");
            return null;
        }
        try
        {
            // The decoded size, not the base64 length, is compared with the limit; an oversized
            // PDF is still returned but the problem blocks printing.
            var pdf = Convert.FromBase64String(pdfBase64);
            if (pdf.Length > PdfNoMaximo)
                problemas.Add($"pdfBase64: o PDF passa de {PdfNoMaximo / 1024 / 1024} MB");
            return pdf;
        }
        catch (FormatException)
        {
            problemas.Add("pdfBase64: nao e base64");
            return null;
        }
    }

    private static Task<IResult> Imprimir(Trabalhos.RegistroDeTrabalhos registro,
        string id, string impressora, int largura, string documento, byte[] pdf, CancellationToken cancelamento)
        => Responder(() => registro.ImprimirAsync(id, impressora, largura, documento, pdf, cancelamento));

    /// <summary>Transforma o resultado do <see cref="Trabalhos.RegistroDeTrabalhos"/> em
    /// resposta: o trabalho que falhou vira 404 (impressora não encontrada), 422 (PDF
    /// inválido) ou 409; o aceito vira 202 ou 200; o conflito de idempotência vira 409.</summary>
    internal static async Task<IResult> Responder(
        Func<Task<(Trabalhos.Trabalho trabalho, bool novo)>> imprimir)
    {
        try
        {
            var (trabalho, novo) = await imprimir();
            // A failed job is reported with an error status even though the registry returned it
            // normally.
            if (trabalho.Estado == Trabalhos.EstadoDoTrabalho.Falhou)
            {
                // A failure without a code is reported as "print_failed" and so falls to 409.
                var codigo = trabalho.CodigoDaFalha ?? "print_failed";
                var status = codigo switch
                {
                    "impressora_nao_encontrada" => 404,
                    "pdf_invalido" => 422,
                    _ => 409,
                };
                return Results.Json(new { Code = codigo, Message = trabalho.Detalhe, Job = Ver(trabalho) }, statusCode: status);
            }

            // 202 when novo is true, 200 otherwise; a caller retrying the same job can tell
            // the two apart by status alone.
            return Results.Json(Ver(trabalho), statusCode: novo ? 202 : 200);
        }
        catch (Trabalhos.ConflitoDeTrabalho conflito)
        {
            // Only ConflitoDeTrabalho is caught here; other exceptions from the registry
            // propagate.
            return Recusa(409, "idempotency_conflict", conflito.Message);
        }
    }

    private static IResult Recusa(int status, string codigo, string mensagem)
        => Results.Json(new ProblemView(codigo, mensagem), statusCode: status);

    internal static LocalPrinterView Ver(Impressao.ImpressoraLocal i) => new(
        Name: i.Nome,
        IsDefault: i.Padrao,
        State: i.Estado switch
        {
            Impressao.EstadoDaImpressora.Pronta => "READY",
            Impressao.EstadoDaImpressora.Ocupada => "BUSY",
            Impressao.EstadoDaImpressora.SemPapel => "PAPER_PROBLEM",
            Impressao.EstadoDaImpressora.Offline => "OFFLINE",
            Impressao.EstadoDaImpressora.Erro => "ERROR",
            Impressao.EstadoDaImpressora.Pausada => "PAUSED",
            _ => "UNKNOWN",
        },
        Detail: i.Detalhe,
        ReadyNow: i.RecebeAgora);

    internal static PrintJobView Ver(Trabalhos.Trabalho t) => new(
        JobId: t.Id,
        Printer: t.Impressora,
        PaperWidthMm: t.LarguraPapelMm,
        DocumentName: t.Documento,
        State: t.Estado switch
        {
            Trabalhos.EstadoDoTrabalho.Recebido => "RECEIVED",
            Trabalhos.EstadoDoTrabalho.EntregueAFila => "SPOOLED",
            Trabalhos.EstadoDoTrabalho.NaFila => "QUEUED",
            Trabalhos.EstadoDoTrabalho.ComProblema => "ATTENTION",
            Trabalhos.EstadoDoTrabalho.Entregue => "DELIVERED",
            Trabalhos.EstadoDoTrabalho.SaiuDepoisDeProblema => "LEFT_AFTER_PROBLEM",
            Trabalhos.EstadoDoTrabalho.Cancelado => "CANCELLED",
            Trabalhos.EstadoDoTrabalho.Falhou => "FAILED",
            _ => "UNKNOWN",
        },
        Detail: t.DetalheComAviso,
        Pages: t.Paginas,
        CreatedAt: t.CriadoEm,
        UpdatedAt: t.AtualizadoEm,
        Warning: t.Aviso);

    /// <summary>O id do trabalho: de 8 a 120 caracteres entre letras, números, ':', '.',
    /// '_' e '-', como <c>BLOCKS-SALE_70-6e09c178</c> ou <c>BLOCKS-ORDER_6-bf937adf</c>.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9:._-]{8,120}\z")]
    private static partial Regex IdDeTrabalho();
}
