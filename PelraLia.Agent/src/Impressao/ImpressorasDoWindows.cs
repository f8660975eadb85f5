using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.Printing;

namespace PelraLia.Agent.Impressao;

/// <summary>Impressao pelo spooler do Windows: lista as filas, imprime cupons e etiquetas a partir do PDF e le a situacao dos trabalhos.</summary>
public sealed class ImpressorasDoWindows : IImpressoras
{
    private const int DpiPadrao = 203;

    public IReadOnlyList<ImpressoraLocal> Listar()
    {
        using var servidor = new LocalPrintServer();
        // Read once, before listing, so every queue is compared against the same default name.
        var padrao = NomeDaPadrao(servidor);
        var filas = servidor.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]);

        var listadas = new List<ImpressoraLocal>();
        foreach (var fila in filas)
        {
            // Each queue is disposed right after it is read, including when reading throws.
            using (fila)
                listadas.Add(Ler(fila, padrao));
        }

        // Sorted by name, ignoring case, in the current culture.
        return listadas.OrderBy(i => i.Nome, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public ImpressoraLocal? Encontrar(string nome) =>
        Listar().FirstOrDefault(i => string.Equals(i.Nome, nome, StringComparison.OrdinalIgnoreCase));

    public async Task<int> EnviarAsync(string impressora, string nomeDoDocumento, byte[] pdf, CancellationToken cancelamento)
    {
        var configuracao = new PrinterSettings { PrinterName = impressora };
        if (!configuracao.IsValid)
            throw new FalhaDeImpressao("impressora_nao_encontrada", $"a impressora \"{impressora}\" nao esta instalada neste computador");

        var dpi = configuracao.DefaultPageSettings.PrinterResolution.X;
        // Only resolutions from 150 to 600 dpi are trusted; anything outside, including 0 or a
        // negative value, falls back to 203.
        if (dpi is < 150 or > 600)
            dpi = DpiPadrao; // O driver nao informou um DPI aproveitavel: o padrao serve.

        var paginas = await RenderizadorDePdf.DesenharAsync(pdf, dpi, cancelamento, null, "um cupom");
        try
        {
            Imprimir(configuracao, nomeDoDocumento, paginas);
            return paginas.Count;
        }
        finally
        {
            foreach (var pagina in paginas)
                pagina.Dispose();
        }
    }

    public Task<EtiquetaEnviada> EnviarEtiquetaAsync(string impressora, string nomeDoDocumento, byte[] pdf, int copias, CancellationToken cancelamento)
    {
        var configuracao = new PrinterSettings { PrinterName = impressora };
        if (!configuracao.IsValid)
            throw new FalhaDeImpressao("impressora_nao_encontrada", $"a impressora \"{impressora}\" nao esta instalada neste computador");

        return EnviarEtiquetaAsync(configuracao, nomeDoDocumento, pdf, copias, cancelamento);
    }

    /// <summary>O caminho da etiqueta com a impressora no PrintToFile: grava o trabalho num arquivo, sem dialogo.</summary>
    internal static Task<EtiquetaEnviada> EnviarEtiquetaParaArquivoAsync(string impressora, string nomeDoDocumento, byte[] pdf, int copias, string arquivo)
    {
        var configuracao = new PrinterSettings { PrinterName = impressora, PrintToFile = true, PrintFileName = arquivo };
        if (!configuracao.IsValid)
            throw new FalhaDeImpressao("impressora_nao_encontrada", impressora);

        return EnviarEtiquetaAsync(configuracao, nomeDoDocumento, pdf, copias, CancellationToken.None);
    }

    private static async Task<EtiquetaEnviada> EnviarEtiquetaAsync(PrinterSettings configuracao, string nomeDoDocumento, byte[] pdf, int copias, CancellationToken cancelamento)
    {
        var dpi = configuracao.DefaultPageSettings.PrinterResolution.X;
        if (dpi is < 150 or > 600)
            dpi = DpiPadrao; // O driver nao informou um DPI aproveitavel: o padrao serve.

        // Etiqueta tem um limite proprio para o tamanho do trabalho.
        var paginas = await RenderizadorDePdf.DesenharAsync(pdf, dpi, cancelamento, pontosPorPaginaNoMaximo: PapelDaEtiqueta.PontosPorPagina, "um trabalho de etiqueta");
        try
        {
            var aviso = ImprimirEtiqueta(configuracao, nomeDoDocumento, paginas, copias);
            // The label size reported back is the first page's, and the sheet count includes the
            // copies.
            return new EtiquetaEnviada(paginas.Count * copias, paginas[0].LarguraMm, paginas[0].AlturaMm, aviso);
        }
        finally
        {
            foreach (var pagina in paginas)
                pagina.Dispose();
        }
    }

    public Task EnviarBrutoAsync(string impressora, string nomeDoDocumento, byte[] dados, CancellationToken cancelamento)
    {
        // Cancellation is checked only once, before sending; the send itself is not interrupted.
        cancelamento.ThrowIfCancellationRequested();
        FilaBrutaDoWindows.Enviar(impressora, nomeDoDocumento, dados);
        return Task.CompletedTask;
    }

    /// <summary>O caminho do cupom com a impressora no PrintToFile: grava o trabalho num arquivo, sem dialogo.</summary>
    internal static async Task<int> EnviarParaArquivoAsync(string impressora, string nomeDoDocumento, byte[] pdf, string arquivo)
    {
        var configuracao = new PrinterSettings { PrinterName = impressora, PrintToFile = true, PrintFileName = arquivo };
        if (!configuracao.IsValid)
            throw new FalhaDeImpressao("impressora_nao_encontrada", impressora);

        // The file path always renders at 203 dpi, whatever the driver reports.
        var paginas = await RenderizadorDePdf.DesenharAsync(pdf, DpiPadrao, CancellationToken.None, null, "um cupom");
        try
        {
            Imprimir(configuracao, nomeDoDocumento, paginas);
            return paginas.Count;
        }
        finally
        {
            foreach (var pagina in paginas)
                pagina.Dispose();
        }
    }

    /// <summary>A situacao do trabalho na fila, procurado pelo nome do documento.</summary>
    public LeituraDaFila LerTrabalho(string impressora, string nomeDoDocumento)
    {
        try
        {
            using var servidor = new LocalPrintServer();
            using var fila = servidor.GetPrintQueue(impressora);
            fila.Refresh();

            // Disposing the collection also disposes the jobs the loop did not reach.
            using var trabalhos = fila.GetPrintJobInfoCollection();
            foreach (var trabalho in trabalhos)
            {
                using (trabalho)
                {
                    // The name must match exactly, including case. Only the first job with that
                    // name is read, even if more share it.
                    if (!string.Equals(trabalho.Name, nomeDoDocumento, StringComparison.Ordinal))
                        continue;

                    return LerSituacao(trabalho.JobStatus);
                }
            }

            // No job with that name is in the queue. This also covers a job that already left the
            // queue after printing.
            return new LeituraDaFila(SituacaoNaFila.ForaDaFila, null);
        }
        catch (PrintQueueException ex)
        {
            return new LeituraDaFila(SituacaoNaFila.ComProblema, "a fila da impressora nao respondeu: " + ex.Message);
        }
    }

    public bool CancelarTrabalho(string impressora, string nomeDoDocumento)
    {
        using var servidor = new LocalPrintServer();
        using var fila = servidor.GetPrintQueue(impressora);
        fila.Refresh();

        using var trabalhos = fila.GetPrintJobInfoCollection();
        foreach (var trabalho in trabalhos)
        {
            using (trabalho)
            {
                if (!string.Equals(trabalho.Name, nomeDoDocumento, StringComparison.Ordinal))
                    continue;

                // Cancels only the first job that matches; other jobs with the same name stay in
                // the queue.
                trabalho.Cancel();
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// O estado do trabalho na fila do Windows, em vocabulario de PelraLia. Apagado, impressora com problema e
    /// sumido antes do fim sao situacoes diferentes: cada uma vai por uma mensagem diferente para o caixa.
    /// </summary>
    internal static LeituraDaFila LerSituacao(PrintJobStatus s)
    {
        // Apagado vem antes de tudo: um trabalho apagado nao sai mais, sejam quais forem as outras flags.
        if (s.HasFlag(PrintJobStatus.Deleted) || s.HasFlag(PrintJobStatus.Deleting))
            return new LeituraDaFila(SituacaoNaFila.Apagado, "o trabalho foi apagado da fila");

        if (s.HasFlag(PrintJobStatus.PaperOut))
            return new LeituraDaFila(SituacaoNaFila.ComProblema, "a impressora esta sem papel");

        if (s.HasFlag(PrintJobStatus.Offline))
            return new LeituraDaFila(SituacaoNaFila.ComProblema, "a impressora esta desligada ou desconectada");

        if (s.HasFlag(PrintJobStatus.UserIntervention))
            return new LeituraDaFila(SituacaoNaFila.ComProblema, "a impressora pede atencao (tampa, papel ou erro)");

        if (s.HasFlag(PrintJobStatus.Error))
            return new LeituraDaFila(SituacaoNaFila.ComProblema, "a impressora informou erro neste trabalho");

        if (s.HasFlag(PrintJobStatus.Blocked))
            return new LeituraDaFila(SituacaoNaFila.ComProblema, "o trabalho esta bloqueado na fila");

        // Printed is checked only after every problem flag, so a job that reports both an error
        // and printed counts as a problem.
        if (s.HasFlag(PrintJobStatus.Printed) || s.HasFlag(PrintJobStatus.Completed))
            return new LeituraDaFila(SituacaoNaFila.Impresso, null);

        // Paused comes after Printed, so a job that already printed is never reported as paused.
        if (s.HasFlag(PrintJobStatus.Paused))
            return new LeituraDaFila(SituacaoNaFila.ComProblema, "o trabalho esta pausado na fila");

        // Any other combination, including no flags at all, means the job is still waiting;
        // printing only adds a detail.
        return new LeituraDaFila(SituacaoNaFila.NaFila, s.HasFlag(PrintJobStatus.Printing) ? "imprimindo" : null);
    }

    private static string? NomeDaPadrao(LocalPrintServer servidor)
    {
        try
        {
            using var fila = LocalPrintServer.GetDefaultPrintQueue();
            return fila.FullName;
        }
        catch (PrintQueueException)
        {
            return null; // Sem impressora padrao escolhida: nenhuma aparece como padrao.
        }
    }

    private static ImpressoraLocal Ler(PrintQueue fila, string? padrao)
    {
        var nome = fila.FullName;

        try
        {
            // Foi lida da lista, mas pode ter sumido ate aqui; e o Refresh traz o que a fila e, nao o instantaneo.
            fila.Refresh();
        }
        catch (PrintQueueException ex)
        {
            // The queue could not be refreshed, so the state is unknown and the exception text
            // becomes the detail.
            return new ImpressoraLocal(nome, nome == padrao, EstadoDaImpressora.Desconhecido, ex.Message);
        }

        // The first arm that matches wins, so the order sets priority. An offline queue that is
        // also out of paper reports Offline.
        var (estado, detalhe) = fila switch
        {
            { IsOffline: true } or { IsNotAvailable: true } => (EstadoDaImpressora.Offline, "desligada, desconectada ou trabalhando offline"),
            { IsOutOfPaper: true } => (EstadoDaImpressora.SemPapel, "sem papel"),
            { HasPaperProblem: true } or { IsPaperJammed: true } => (EstadoDaImpressora.SemPapel, "problema de papel"),
            { IsDoorOpened: true } => (EstadoDaImpressora.Erro, "tampa aberta"),
            { NeedUserIntervention: true } => (EstadoDaImpressora.Erro, "pede atencao"),
            { IsInError: true } or { IsOutOfMemory: true } or { IsServerUnknown: true } => (EstadoDaImpressora.Erro, "em erro"),
            { IsPaused: true } => (EstadoDaImpressora.Pausada, "fila pausada no Windows"),
            { IsBusy: true } or { IsPrinting: true } or { IsProcessing: true } or { IsWaiting: true } => (EstadoDaImpressora.Ocupada, "imprimindo"),
            _ => (EstadoDaImpressora.Pronta, null),
        };

        // Compared with the default queue's FullName using ordinary string equality; when there is
        // no default, padrao is null and no queue matches.
        return new ImpressoraLocal(nome, nome == padrao, estado, detalhe);
    }

    /// <param name="paginas">Uma imagem por pagina, na ordem em que saem do PDF.</param>
    private static void Imprimir(PrinterSettings configuracao, string nomeDoDocumento, IReadOnlyList<PaginaDesenhada> paginas)
    {
        using var documento = new PrintDocument
        {
            PrinterSettings = configuracao,
            DocumentName = nomeDoDocumento,
            PrintController = new StandardPrintController(), // Sem a janela de progresso do Windows.
            OriginAtMargins = false, // A origem e o limite da impressora, nao a margem.
        };

        var atual = 0;

        // QueryPageSettings runs before each PrintPage and reads the same atual. Only PrintPage
        // advances it, so both handlers always see the same page.
        documento.QueryPageSettings += (_, e) =>
        {
            var pagina = paginas[atual];
            // The size is in hundredths of an inch. An 80 mm page gives 80 / 25.4 * 100 = 314.96,
            // rounded to 315. The name shows the width rounded to whole millimetres.
            e.PageSettings.PaperSize = new PaperSize($"PelraLia {Math.Round(pagina.LarguraMm)} mm", Centesimos(pagina.LarguraMm), Centesimos(pagina.AlturaMm));
            e.PageSettings.Margins = new Margins(0, 0, 0, 0);
            e.PageSettings.Landscape = false;
        };

        documento.PrintPage += (_, e) =>
        {
            var pagina = paginas[atual];
            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Display; // Em centesimos de polegada, como as medidas do spooler.

            Desenhar(g, pagina, e.PageSettings.PrintableArea.Width, e.PageSettings.HardMarginY);

            // The pre-increment makes the check use the index of the next page. With 2 pages, the
            // second call sets atual to 2 and ends the job.
            e.HasMorePages = ++atual < paginas.Count;
        };

        try
        {
            // Print errors from the driver come out as FalhaDeImpressao with the code
            // falha_no_spool.
            documento.Print(); // Bloqueia ate o driver aceitar o trabalho, nao ate a impressora terminar de imprimir.
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception)
        {
            throw new FalhaDeImpressao("falha_no_spool", $"o Windows recusou o trabalho na impressora \"{configuracao.PrinterName}\": {ex.Message}");
        }
    }

    /// <summary>
    /// Uma folha por etiqueta, nas copias pedidas. O papel de cada uma sai da propria medida da imagem, e a imagem
    /// nunca e encolhida: o que se mede na etiqueta impressa e o que o documento dizia.
    /// </summary>
    private static string? ImprimirEtiqueta(PrinterSettings configuracao, string nomeDoDocumento, IReadOnlyList<PaginaDesenhada> paginas, int copias)
    {
        // As copias saem repetindo as folhas, nao pelo driver.
        configuracao.Copies = 1;

        // Os formularios da impressora sao lidos uma vez so.
        var formularios = Formularios(configuracao);
        // Same order as formularios, so the index PapelDaEtiqueta.Escolher returns also picks the
        // matching PaperSize.
        var medidas = formularios.Select(f => f.Medida).ToList();

        var papeis = paginas.Select(p => PapelDaEtiqueta.Escolher(p.LarguraMm, p.AlturaMm, medidas)).ToList();
        // Null until the first sheet of that page is printed.
        var margensLidas = new (float X, float Y)?[paginas.Count];
        string? aviso = null;

        using var documento = new PrintDocument
        {
            PrinterSettings = configuracao,
            DocumentName = nomeDoDocumento,
            PrintController = new StandardPrintController(),
            OriginAtMargins = false, // Etiqueta e desenhada no limite da impressora, que e a origem que o driver diz.
        };

        // Pages times copies. For example, 3 pages with 2 copies give 6 sheets, and printing stops
        // when atual reaches 6.
        var total = paginas.Count * copias;
        var atual = 0;

        documento.QueryPageSettings += (_, e) =>
        {
            // Sheets repeat the pages in order, one full set per copy. With 2 pages and 3 copies,
            // total is 6, and sheet number 4 (atual = 3) prints page index 1.
            var i = atual % paginas.Count;
            var pagina = paginas[i];
            var papel = papeis[i];

            // An index here is valid in formularios because medidas was built from that list in
            // the same order. Null means no driver form fits, so a custom paper is sized from the
            // image itself.
            e.PageSettings.PaperSize = papel.Formulario is int numero
                ? formularios[numero].Papel
                : new PaperSize($"Vital etiqueta {PapelDaEtiqueta.Medida(pagina.LarguraMm, pagina.AlturaMm)}", Centesimos(pagina.LarguraMm), Centesimos(pagina.AlturaMm));
            e.PageSettings.Margins = new Margins(0, 0, 0, 0);
            e.PageSettings.Landscape = papel.Deitado;
        };

        documento.PrintPage += (_, e) =>
        {
            var i = atual % paginas.Count;
            var pagina = paginas[i];

            (float X, float Y) margem;
            // The hard margin is read only on the first sheet of each page and reused for its
            // copies. Every copy of a page then lands at the same offset, and the area check runs
            // once per page, not once per sheet.
            if (margensLidas[i] is { } lida)
            {
                margem = lida;
            }
            else
            {
                margem = (e.PageSettings.HardMarginX, e.PageSettings.HardMarginY);
                margensLidas[i] = margem;

                // No papel personalizado, confere a area que o driver deu na primeira folha de cada pagina;
                // so o primeiro aviso fica.
                if (papeis[i].Formulario is null)
                {
                    var area = e.PageSettings.PrintableArea;
                    // Only the first warning survives; later pages on custom paper are still
                    // measured but their result is dropped.
                    if (aviso is null)
                        aviso = PapelDaEtiqueta.Conferir(pagina.LarguraMm, pagina.AlturaMm, Mm(area.Width), Mm(area.Height), Mm(margem.X), Mm(margem.Y));
                }
            }

            var g = e.Graphics!;
            g.PageUnit = GraphicsUnit.Display;
            DesenharEtiqueta(g, pagina, margem.X, margem.Y);

            e.HasMorePages = ++atual < total;
        };

        try
        {
            documento.Print();
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception)
        {
            throw new FalhaDeImpressao("falha_no_spool", $"o Windows recusou o trabalho na impressora \"{configuracao.PrinterName}\": {ex.Message}");
        }

        return aviso;
    }

    /// <summary>Os formularios da impressora na visao que interessa aqui: a medida, e o PaperSize para atribuir depois.</summary>
    private static List<(FormularioDoDriver Medida, PaperSize Papel)> Formularios(PrinterSettings configuracao)
    {
        var formularios = new List<(FormularioDoDriver Medida, PaperSize Papel)>();

        try
        {
            // If the driver fails partway through, the forms already read are kept.
            foreach (PaperSize papel in configuracao.PaperSizes)
                formularios.Add((new FormularioDoDriver(papel.PaperName, Mm(papel.Width), Mm(papel.Height)), papel));
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception)
        {
            // Sem formularios, a etiqueta vai pelo papel personalizado.
        }

        return formularios;
    }

    /// <summary>Uma etiqueta no papel, a folha no limite da impressora: o encaixe do PDF nao passa por aqui.</summary>
    internal static void DesenharEtiqueta(Graphics g, PaginaDesenhada pagina, float margemDuraXCentesimos, float margemDuraYCentesimos)
    {
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

        // Shifting back by the hard margin puts the image origin at the physical edge of the
        // paper, not at the printable corner. With a margin of 12 hundredths, the image starts 12
        // hundredths up and to the left of the drawable area, so millimetres on the label match
        // the document.
        g.TranslateTransform(-margemDuraXCentesimos, -margemDuraYCentesimos);
        // The drawn size comes only from the page's millimetres, never from the printable area.
        // The image is therefore never scaled to fit, and any part outside the head is simply
        // lost.
        g.DrawImage(pagina.Imagem, new RectangleF(0, 0, (float)(pagina.LarguraMm / 25.4 * 100), (float)(pagina.AlturaMm / 25.4 * 100)));
    }

    /// <param name="larguraImprimivelCentesimos">A area que a impressora diz que pode usar, em centesimos de polegada.</param>
    /// <param name="margemDuraYCentesimos">A margem no eixo do papel, descontada do desenho.</param>
    internal static void Desenhar(Graphics g, PaginaDesenhada pagina, float larguraImprimivelCentesimos, float margemDuraYCentesimos)
    {
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor; // Sem suavizar: o raster fica nitido.
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

        // The printable width arrives in hundredths of an inch and is turned into millimetres
        // first. For example, 283 hundredths gives about 71.9 mm.
        var (esquerdaMm, larguraMm) = AreaDaCabeca.Posicionar(pagina.LarguraMm, larguraImprimivelCentesimos / 100d * 25.4);

        // The clip is the width the head can print, and the page height plus one extra inch (100
        // hundredths). Anything drawn past the head width is cut, not squeezed.
        g.SetClip(new RectangleF(0, 0, Centesimos(larguraMm), Centesimos(pagina.AlturaMm) + 100));
        // Only the vertical hard margin is subtracted. The horizontal position comes from
        // esquerdaMm, which is in millimetres, so it is converted to hundredths here.
        g.TranslateTransform((float)(esquerdaMm / 25.4 * 100), -margemDuraYCentesimos);
        g.DrawImage(pagina.Imagem, new RectangleF(0, 0, Centesimos(pagina.LarguraMm), Centesimos(pagina.AlturaMm)));
    }

    /// <summary>Milimetros para o que o spooler entende: pontos de 1/100 de polegada.</summary>
    private static int Centesimos(double mm) => (int)Math.Round(mm / 25.4 * 100);

    /// <summary>O mesmo caminho ao contrario: as medidas do driver voltam a milimetros.</summary>
    private static double Mm(double centesimos) => centesimos / 100d * 25.4;
}
