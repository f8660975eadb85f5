using System.Globalization;
using System.Text;

namespace PelraLia.Agent.Impressao;

/// <summary>
/// O PDF do teste de impressão: um PDF de uma página, do tamanho do papel, com tudo que diz se o que
/// foi para o papel é o que o computador pensa que foi.
/// </summary>
public static class PdfDeTeste
{
    /// <param name="larguraMm">A largura do papel, em milímetros.</param>
    /// <param name="impressora">A fila de impressão, como o Windows a conhece.</param>
    /// <param name="quando">A hora do teste.</param>
    /// <param name="computador">Quem pediu o teste, para se saber de qual caixa veio.</param>
    public static byte[] Gerar(string impressora, int larguraMm, DateTimeOffset quando, string computador)
    {
        var largura = Pontos(larguraMm);
        const double ALTURA_MM = 110;
        var altura = Pontos(ALTURA_MM);
        // Text and ruler are placed inside the print head area, centred on the paper, so the
        // margin is half of what the paper has beyond the head.
        var areaMm = AreaDaCabeca.LarguraMm(larguraMm);
        var margem = Pontos((larguraMm - areaMm) / 2);
        var x = margem + Pontos(1.5); // o texto entra um pouco depois da borda do que é imprimível

        var c = new StringBuilder();
        // PDF coordinates grow upward, so drawing starts near the top of the page and y decreases
        // with each line.
        var y = altura - Pontos(8);

        Texto("PELRALIA", 11, negrito: true, centro: true);
        Texto("TESTE DE IMPRESSÃO", 10, negrito: true, centro: true);
        Texto("NÃO É DOCUMENTO FISCAL", 8, centro: true);

        y -= 4;
        // On 58 mm paper a name is cut to 16 characters, keeping 13 and adding "...". Without
        // this, long queue names would run off the paper.
        Texto($"Impressora: {Encurtar(impressora, larguraMm == 58 ? 16 : 30)}", 7.5);
        Texto($"Papel: {larguraMm} mm (cabeça: {areaMm:0} mm)", 7.5);
        Texto($"Computador: {Encurtar(computador, larguraMm == 58 ? 16 : 30)}", 7.5);
        Texto($"Data: {quando.ToLocalTime():dd/MM/yyyy HH:mm:ss}", 7.5);

        // A régua: de ponta a ponta da área imprimível, com um traço a cada 5 mm.
        y -= 6;
        var inicio = margem + Pontos(0.5);
        var fim = largura - margem - Pontos(0.5);
        c.Append(CultureInfo.InvariantCulture, $"0.6 w {inicio:0.##} {y:0.##} m {fim:0.##} {y:0.##} l S\n");
        // The 0.01 pt slack keeps the last tick when floating-point rounding leaves the length
        // just short of a whole 5 mm.
        for (var mm = 0; Pontos(mm) <= fim - inicio + 0.01; mm += 5)
        {
            var traco = inicio + Pontos(mm);
            var comprimento = mm % 10 == 0 ? 6 : 3; // o traço mais comprido marca o centímetro
            c.Append(CultureInfo.InvariantCulture, $"{traco:0.##} {y:0.##} m {traco:0.##} {y - comprimento:0.##} l S\n");
        }

        y -= 16;
        Texto("A régua deve sair inteira,", 7);
        Texto("de ponta a ponta.", 7);
        Texto("Cortada ou encolhida:", 7);
        Texto("confira o papel no driver.", 7);

        // O quadrado que fecha: se ele não sai quadrado, a escala do eixo não bate com a dos pontos.
        y -= 6;
        const double LADO = 22;
        var lado = Pontos(LADO);
        // The square is centred on the paper and not on the print area, so its horizontal position
        // does not depend on the head width.
        var xq = (largura - lado) / 2;
        c.Append(CultureInfo.InvariantCulture, $"{xq:0.##} {y - lado:0.##} {lado:0.##} {lado:0.##} re f\n");
        y -= lado + 12;
        Texto("Fim do teste", 8, negrito: true, centro: true);

        return Montar(largura, altura, c.ToString());

        void Texto(string texto, double tamanho, bool negrito = false, bool centro = false)
        {
            var fonte = negrito ? "/F2" : "/F1";
            // O cabeçalho centraliza no papel; o resto entra pela margem.
            var tx = centro ? Math.Max(x, (largura - LarguraAproximada(texto, tamanho, negrito)) / 2) : x;
            c.Append(CultureInfo.InvariantCulture, $"BT {fonte} {tamanho:0.##} Tf {tx:0.##} {y:0.##} Td ({Escapar(texto)}) Tj ET\n");
            // The line advances by 1.45 times the font size. For example, 7.5 pt text moves down
            // about 10.9 pt.
            y -= tamanho * 1.45;
        }
    }

    /// <summary>Em pontos de PDF — 1 pt = 1/72 de polegada.</summary>
    public static double Pontos(double mm) => mm * 72 / 25.4;

    /// <summary>
    /// This expects maximo to be at least 3. The result is exactly maximo characters, ellipsis
    /// included.
    /// </summary>
    private static string Encurtar(string texto, int maximo)
        => texto.Length <= maximo ? texto : texto[..(maximo - 3)] + "...";

    // A Helvetica vai sem a tabela de métricas dela, então a largura do texto é só estimada.
    private static double LarguraAproximada(string texto, double tamanho, bool negrito)
        => texto.Length * tamanho * (negrito ? 0.6 : 0.52);

    /// <summary>
    /// The backslash has to be escaped first. Otherwise the backslashes added before parentheses
    /// would be doubled as well.
    /// </summary>
    private static string Escapar(string texto)
        => texto.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("(", "\\(", StringComparison.Ordinal).Replace(")", "\\)", StringComparison.Ordinal);

    /// <summary>
    /// Monta o PDF à mão: os seis objetos, a tabela xref e o trailer.
    /// </summary>
    internal static byte[] Montar(double largura, double altura, string conteudo)
    {
        var latin1 = Encoding.Latin1;
        // The content is encoded as Latin-1 so that accented letters become single bytes, matching
        // the fonts' WinAnsiEncoding. The /Length value is then the byte count.
        var fluxo = latin1.GetBytes(conteudo);

        // Helvetica e Helvetica-Bold, codificação latina — sem incorporar fonte nenhuma.
        var objetos = new List<byte[]>();
        // Objects are numbered by list position starting at 1. The fixed references (2 0 R, 5 0 R
        // and so on) depend on this exact order.
        objetos.Add(latin1.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"));
        objetos.Add(latin1.GetBytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"));
        objetos.Add(latin1.GetBytes(string.Create(
            CultureInfo.InvariantCulture,
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {largura:0.##} {altura:0.##}] /Resources << /Font << /F1 5 0 R /F2 6 0 R >> >> /Contents 4 0 R >>")));
        objetos.Add(Juntar(
            latin1.GetBytes($"<< /Length {fluxo.Length} >>\nstream\n"),
            fluxo,
            latin1.GetBytes("\nendstream")));
        objetos.Add(latin1.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
        objetos.Add(latin1.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));

        using var saida = new MemoryStream();
        Escrever("%PDF-1.4\n");
        var deslocamentos = new List<long>();
        for (int i = 0; i < objetos.Count; i++)
        {
            // The byte offset of each object header is recorded here for the xref table. These
            // offsets are only correct because every write goes through this single stream.
            deslocamentos.Add(saida.Position);
            Escrever($"{i + 1} 0 obj\n");
            saida.Write(objetos[i]);
            Escrever("\nendobj\n");
        }
        var xref = saida.Position;
        // Entry 0 is the mandatory free entry. Each xref line is exactly 20 bytes, which is why
        // the trailing space before \n is there.
        Escrever($"xref\n0 {objetos.Count + 1}\n0000000000 65535 f \n");
        foreach (var p in deslocamentos)
        {
            Escrever($"{p:D10} 00000 n \n");
        }
        Escrever($"trailer\n<< /Size {objetos.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        return saida.ToArray();

        void Escrever(string texto) => saida.Write(latin1.GetBytes(texto));
    }

    private static byte[] Juntar(params byte[][] partes)
        => partes.SelectMany(p => p).ToArray();
}
