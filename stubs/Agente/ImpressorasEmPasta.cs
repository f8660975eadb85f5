// Stand-in for the Windows print spooler (Impressao/ImpressorasDoWindows.cs and FilaBrutaDoWindows.cs,
// Windows-only). Each printer is a folder under a root folder: the environment variable ZALDANIA_IMPRESSORAS,
// or <PastaDeDados>/impressoras without it; an empty root gets one printer, "Impressora". The default printer
// is the first folder by name. A job is one file in the printer's folder, named with the job's queue name
// (Trabalho.NomeNaFila, with '/' as '_'): .pdf for a PDF or a label (the PDF as received), .prn for raw bytes.
// While the file is there the job is in the queue; whoever plays the printer takes it (moves or deletes it),
// and a job no longer in the queue is read by the Agent as delivered. Cancelling removes a file not yet taken.
using UglyToad.PdfPig;

namespace PelraLia.Agent.Impressao;

public sealed class ImpressorasEmPasta : IImpressoras
{
    /// <summary>A variável de ambiente com a pasta das impressoras.</summary>
    public const string Variavel = "ZALDANIA_IMPRESSORAS";

    /// <summary>Quantas páginas o PDF pode ter, como no Windows (RenderizadorDePdf.PaginasNoMaximo).</summary>
    private const int PaginasNoMaximo = 20;

    private readonly string _raiz;

    public ImpressorasEmPasta(ConfiguracaoDoAgente configuracao)
    {
        _raiz = Environment.GetEnvironmentVariable(Variavel) is { Length: > 0 } pasta
            ? pasta
            : Path.Combine(configuracao.PastaDeDados, "impressoras");
        Directory.CreateDirectory(_raiz);
        // Sem nenhuma pasta o caixa não teria onde imprimir: fica uma impressora.
        if (!Directory.EnumerateDirectories(_raiz).Any())
            Directory.CreateDirectory(Path.Combine(_raiz, "Impressora"));
    }

    public IReadOnlyList<ImpressoraLocal> Listar() =>
        Directory.EnumerateDirectories(_raiz)
            .Select(p => Path.GetFileName(p))
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .Select((nome, i) => new ImpressoraLocal(nome, i == 0, EstadoDaImpressora.Pronta, null))
            .ToList();

    public ImpressoraLocal? Encontrar(string nome) =>
        Listar().FirstOrDefault(i => string.Equals(i.Nome, nome, StringComparison.OrdinalIgnoreCase));

    public async Task<int> EnviarAsync(string impressora, string nomeDoDocumento, byte[] pdf, CancellationToken cancelamento)
    {
        var pasta = Pasta(impressora);
        using var documento = Abrir(pdf, "um cupom");
        await Gravar(pasta, nomeDoDocumento, ".pdf", pdf, cancelamento);
        return documento.NumberOfPages;
    }

    public async Task<EtiquetaEnviada> EnviarEtiquetaAsync(string impressora, string nomeDoDocumento, byte[] pdf, int copias, CancellationToken cancelamento)
    {
        var pasta = Pasta(impressora);
        using var documento = Abrir(pdf, "um trabalho de etiqueta");
        // O tamanho da etiqueta é o da primeira página, em pontos de 1/72 de polegada.
        var primeira = documento.GetPage(1);
        await Gravar(pasta, nomeDoDocumento, ".pdf", pdf, cancelamento);
        return new EtiquetaEnviada(documento.NumberOfPages * copias, primeira.Width / 72 * 25.4, primeira.Height / 72 * 25.4, null);
    }

    public Task EnviarBrutoAsync(string impressora, string nomeDoDocumento, byte[] dados, CancellationToken cancelamento)
    {
        cancelamento.ThrowIfCancellationRequested();
        return Gravar(Pasta(impressora), nomeDoDocumento, ".prn", dados, cancelamento);
    }

    public LeituraDaFila LerTrabalho(string impressora, string nomeDoDocumento)
    {
        if (Encontrar(impressora) is not { } achada)
            return new LeituraDaFila(SituacaoNaFila.ComProblema, $"a fila da impressora nao respondeu: a pasta \"{impressora}\" sumiu de {_raiz}");

        return Arquivo(Path.Combine(_raiz, achada.Nome), nomeDoDocumento) is null
            ? new LeituraDaFila(SituacaoNaFila.ForaDaFila, null)
            : new LeituraDaFila(SituacaoNaFila.NaFila, null);
    }

    public bool CancelarTrabalho(string impressora, string nomeDoDocumento)
    {
        if (Encontrar(impressora) is not { } achada
            || Arquivo(Path.Combine(_raiz, achada.Nome), nomeDoDocumento) is not { } arquivo)
            return false;

        // Tirar da pasta primeiro: se a impressora levou o arquivo antes, não foi cancelado.
        var tirado = Path.Combine(_raiz, "." + Guid.NewGuid().ToString("N") + ".cancelado");
        try
        {
            File.Move(arquivo, tirado);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        File.Delete(tirado);
        return true;
    }

    /// <summary>A pasta da impressora, pelo nome que ela tem; a desconhecida falha como no Windows.</summary>
    private string Pasta(string impressora) =>
        Encontrar(impressora) is { } achada
            ? Path.Combine(_raiz, achada.Nome)
            : throw new FalhaDeImpressao("impressora_nao_encontrada", $"a impressora \"{impressora}\" nao esta instalada neste computador");

    /// <summary>O PDF aberto pelo PdfPig, com as mesmas recusas do Windows (pdf_invalido).</summary>
    private static PdfDocument Abrir(byte[] pdf, string documento)
    {
        if (pdf.Length < 5 || pdf[0] != '%' || pdf[1] != 'P' || pdf[2] != 'D' || pdf[3] != 'F')
            throw new FalhaDeImpressao("pdf_invalido", "o documento recebido nao e um PDF");

        PdfDocument aberto;
        try
        {
            aberto = PdfDocument.Open(pdf);
        }
        catch (Exception ex)
        {
            throw new FalhaDeImpressao("pdf_invalido", "nao foi possivel abrir o PDF do documento (" + ex.Message + ")");
        }

        if (aberto.NumberOfPages is 0 or > PaginasNoMaximo)
        {
            var paginas = aberto.NumberOfPages;
            aberto.Dispose();
            throw new FalhaDeImpressao("pdf_invalido", $"o PDF tem {paginas} paginas — {documento} tem de 1 a {PaginasNoMaximo}");
        }
        return aberto;
    }

    /// <summary>
    /// Grava o trabalho fora das pastas das impressoras e só então o põe na pasta, para quem faz a
    /// impressora nunca pegar um arquivo pela metade.
    /// </summary>
    private async Task Gravar(string pasta, string nomeDoDocumento, string extensao, byte[] dados, CancellationToken cancelamento)
    {
        var parcial = Path.Combine(_raiz, "." + Guid.NewGuid().ToString("N") + ".parcial");
        await File.WriteAllBytesAsync(parcial, dados, cancelamento);
        try
        {
            File.Move(parcial, Path.Combine(pasta, NomeDoArquivo(nomeDoDocumento) + extensao));
        }
        catch (IOException ex)
        {
            File.Delete(parcial);
            throw new FalhaDeImpressao("falha_no_spool", $"a pasta da impressora recusou o trabalho: {ex.Message}");
        }
    }

    /// <summary>O arquivo do trabalho na pasta da impressora; nulo quando não está mais lá.</summary>
    private static string? Arquivo(string pasta, string nomeDoDocumento)
    {
        var nome = NomeDoArquivo(nomeDoDocumento);
        return Directory.EnumerateFiles(pasta)
            .FirstOrDefault(a => string.Equals(Path.GetFileNameWithoutExtension(a), nome, StringComparison.Ordinal));
    }

    private static string NomeDoArquivo(string nomeDoDocumento) =>
        string.Join('_', nomeDoDocumento.Split(Path.GetInvalidFileNameChars()));
}
