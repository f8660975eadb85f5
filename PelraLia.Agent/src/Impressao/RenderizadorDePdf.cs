using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PelraLia.Agent.Impressao;

/// <summary>Uma página do PDF, já em preto e branco, no tamanho em milímetros que ela pede.</summary>
public sealed record PaginaDesenhada(Bitmap Imagem, double LarguraMm, double AlturaMm) : IDisposable
{
    public void Dispose() => Imagem.Dispose();
}

/// <summary>
/// Desenha o PDF em preto e branco, página por página, no DPI da impressora.
/// </summary>
public static class RenderizadorDePdf
{
    /// <summary>A luminância a partir da qual o ponto vira branco.</summary>
    public const int Limiar = 170;

    /// <summary>Quantas páginas o PDF pode ter.</summary>
    public const int PaginasNoMaximo = 20;

    /// <summary>O dpi mais baixo a que uma página grande demais pode cair.</summary>
    public const int DpiNoMinimo = 72;

    /// <summary>
    /// As páginas do PDF, desenhadas no <paramref name="dpi"/> pedido — ou menos, se a página for
    /// tão grande que o bitmap estoure <paramref name="pontosPorPaginaNoMaximo"/>.
    /// </summary>
    /// <param name="pontosPorPaginaNoMaximo">
    /// O teto de pontos por página. Sem ele a página é desenhada no dpi pedido, sem conferir o tamanho.
    /// </param>
    public static async Task<IReadOnlyList<PaginaDesenhada>> DesenharAsync(
        byte[] pdf,
        int dpi,
        CancellationToken cancelamento,
        long? pontosPorPaginaNoMaximo = null,
        string documento = "um cupom")
    {
        // Rejeita o que não começa com %PDF antes de entregar ao Windows.
        if (pdf.Length < 5 || pdf[0] != '%' || pdf[1] != 'P' || pdf[2] != 'D' || pdf[3] != 'F')
        {
            // Bytes 0 to 3 are checked for "%PDF", and a length of at least 5 is required.
            throw new FalhaDeImpressao("pdf_invalido", "o documento recebido nao e um PDF");
        }

        // The stream lives as long as the method: the document reads its pages from it later.
        using var entrada = new InMemoryRandomAccessStream();
        PdfDocument documentoDoPdf;
        try
        {
            using (var escritor = new DataWriter(entrada.GetOutputStreamAt(0)))
            {
                escritor.WriteBytes(pdf);
                await escritor.StoreAsync().AsTask(cancelamento);
                await escritor.FlushAsync().AsTask(cancelamento);
                // Detaching the stream keeps disposal of the writer from closing entrada, which is
                // still read below.
                escritor.DetachStream();
            }
            entrada.Seek(0);
            documentoDoPdf = await PdfDocument.LoadFromStreamAsync(entrada).AsTask(cancelamento);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not FalhaDeImpressao)
        {
            // Cancellation and errors already raised by this code pass through unchanged; every
            // other load error becomes pdf_invalido.
            throw new FalhaDeImpressao("pdf_invalido", "o Windows nao conseguiu abrir o PDF do documento (" + ex.Message + ")");
        }

        if (documentoDoPdf.PageCount == 0 || documentoDoPdf.PageCount > PaginasNoMaximo)
        {
            throw new FalhaDeImpressao(
                "pdf_invalido",
                $"o PDF tem {documentoDoPdf.PageCount} paginas — {documento} tem de 1 a {PaginasNoMaximo}");
        }

        var paginas = new List<PaginaDesenhada>();

        // O Windows pode desenhar a página numa escala diferente da pedida. O fator é medido pela
        // largura que voltou e, se ela não bate com a pedida, a página é desenhada de novo com ele.
        var fatorDaTela = 1.0;
        // The printer dpi is kept separately because dpi is overwritten by each page's reduced
        // resolution, and every page must start its search from the original.
        var dpiDaImpressora = dpi;

        try
        {
            for (var i = 0u; i < documentoDoPdf.PageCount; i++)
            {
                using var pagina = documentoDoPdf.GetPage(i);

                // WinRT reports page size in 96-per-inch units. For example, 302.4 units make 80
                // mm.
                var larguraMm = pagina.Size.Width / 96d * 25.4;
                var alturaMm = pagina.Size.Height / 96d * 25.4;
                var resolucao = ResolucaoDaPagina(dpiDaImpressora, larguraMm, alturaMm, pontosPorPaginaNoMaximo);
                if (resolucao is null)
                {
                    throw new FalhaDeImpressao(
                        "pdf_invalido",
                        $"a página {i + 1} do PDF tem {larguraMm:0} × {alturaMm:0} mm: é grande demais para imprimir");
                }

                dpi = resolucao.Value;
                var larguraPx = Math.Max(1, (int)Math.Round(larguraMm / 25.4 * dpi));
                var alturaPx = Math.Max(1, (int)Math.Round(alturaMm / 25.4 * dpi));

                // Asking for the pixel size divided by the factor learned so far means later pages
                // usually come back at the right width on the first attempt.
                var imagem = await DesenharPaginaAsync(pagina, larguraPx / fatorDaTela, alturaPx / fatorDaTela, cancelamento);
                if (Math.Abs(imagem.Width - larguraPx) > 1)
                {
                    // For example, asking for 640 and getting 800 gives a factor of 1.25, so the
                    // retry asks for 512.
                    fatorDaTela = imagem.Width * fatorDaTela / larguraPx;
                    imagem.Dispose();
                    imagem = await DesenharPaginaAsync(pagina, larguraPx / fatorDaTela, alturaPx / fatorDaTela, cancelamento);
                }

                using (imagem)
                {
                    paginas.Add(new PaginaDesenhada(EmPretoEBranco(imagem, larguraPx, alturaPx, dpi), larguraMm, alturaMm));
                }
            }
        }
        catch
        {
            // As páginas já desenhadas são liberadas antes de a falha seguir.
            foreach (var desenhada in paginas) desenhada.Dispose();
            throw;
        }

        return paginas;
    }

    /// <summary>
    /// O dpi em que esta página cabe no bitmap, ou <c>null</c> se nem o mínimo cabe.
    /// </summary>
    /// <remarks>
    /// Divide o dpi da impressora por 1, 2, 3… até caber, sem descer abaixo de
    /// <see cref="DpiNoMinimo"/> (a não ser o próprio dpi da impressora).
    /// </remarks>
    internal static int? ResolucaoDaPagina(int dpiDaImpressora, double larguraMm, double alturaMm, long? pontosNoMaximo)
    {
        if (pontosNoMaximo is not { } maximo) return dpiDaImpressora;

        // The divisor-1 condition makes sure the printer's own dpi is tried even when it is below
        // the minimum. For example, 203 tries 203, 101, 67 is below 72 so it stops there.
        for (var divisor = 1; dpiDaImpressora / divisor >= DpiNoMinimo || divisor == 1; divisor++)
        {
            var dpi = dpiDaImpressora / divisor;
            var larguraPx = larguraMm / 25.4 * dpi;
            var alturaPx = alturaMm / 25.4 * dpi;
            if (larguraPx * alturaPx <= maximo) return dpi;
        }

        return null;
    }

    private static async Task<Bitmap> DesenharPaginaAsync(PdfPage pagina, double largura, double altura, CancellationToken cancelamento)
    {
        var opcoes = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Max(1, Math.Round(largura)),
            DestinationHeight = (uint)Math.Max(1, Math.Round(altura)),
            // Fundo branco.
            BackgroundColor = global::Windows.UI.Color.FromArgb(255, 255, 255, 255),
            // Em PNG, que o GDI+ lê de volta.
            BitmapEncoderId = BitmapEncoder.PngEncoderId,
        };

        using var saida = new InMemoryRandomAccessStream();
        await pagina.RenderToStreamAsync(saida, opcoes).AsTask(cancelamento);
        saida.Seek(0);
        using var fluxo = saida.AsStreamForRead();
        using var lida = new Bitmap(fluxo);
        // The copy detaches the bitmap from the stream, which GDI+ needs to stay open for the life
        // of a bitmap read from it, and fluxo is disposed on return.
        return new Bitmap(lida);
    }

    internal static Bitmap EmPretoEBranco(Bitmap origem, int largura, int altura, int dpi)
    {
        // 32 bpp na entrada, 1 bpp na saída.
        using var cinza = new Bitmap(largura, altura, PixelFormat.Format32bppArgb);
        using (var graficos = Graphics.FromImage(cinza))
        {
            graficos.Clear(Color.White);
            // Drawing onto a white canvas at the exact size flattens transparency and absorbs the
            // ±1 px width difference accepted earlier.
            graficos.DrawImage(origem, 0, 0, largura, altura);
        }

        var saida = new Bitmap(largura, altura, PixelFormat.Format1bppIndexed);
        saida.SetResolution(dpi, dpi);

        var leitura = cinza.LockBits(new Rectangle(0, 0, largura, altura), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var escrita = saida.LockBits(new Rectangle(0, 0, largura, altura), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);

        try
        {
            var entrada = new byte[leitura.Stride];
            var bits = new byte[escrita.Stride];

            for (var y = 0; y < altura; y++)
            {
                Marshal.Copy(leitura.Scan0 + y * leitura.Stride, entrada, 0, leitura.Stride);
                Array.Clear(bits);

                for (var x = 0; x < largura; x++)
                {
                    // Pela luminância: o ponto claro vira o bit 1, que é o branco da paleta.
                    var azul = entrada[x * 4];
                    var verde = entrada[x * 4 + 1];
                    var vermelho = entrada[x * 4 + 2];
                    // These are integer BT.601 weights. For example, pure red gives 76, below the
                    // threshold, so it prints as black.
                    var luminancia = (299 * vermelho + 587 * verde + 114 * azul) / 1000;

                    if (luminancia >= Limiar)
                    {
                        // Pixels are stored most significant bit first: x = 10 sets bit 0x20 of
                        // byte 1.
                        bits[x >> 3] |= (byte)(0x80 >> (x & 7));
                    }
                }

                // The whole stride is copied, and the padding bits stay zero because bits is
                // cleared on every row.
                Marshal.Copy(bits, 0, escrita.Scan0 + y * escrita.Stride, escrita.Stride);
            }
        }
        finally
        {
            cinza.UnlockBits(leitura);
            saida.UnlockBits(escrita);
        }

        return saida;
    }
}
