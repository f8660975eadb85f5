using System.Globalization;
using System.Text;

namespace PelraLia.Agent.Impressao;

/// <summary>
/// A via de papel do conector, em texto puro, para a impressora que recebe comandos ESC/POS.
/// </summary>
public static class ViaEmTexto
{
    /// <summary>Inicializa a impressora (<c>ESC @</c>).</summary>
    private static readonly byte[] Inicio = [0x1B, 0x40];

    /// <summary>Avança o papel e corta (<c>GS V</c>).</summary>
    private static readonly byte[] Corte = [0x1D, 0x56, 0x42, 0x00];

    /// <summary>Quantas colunas cabem no papel: 32 no de 58 mm, 42 nos outros.</summary>
    public static int Colunas(int larguraPapelMm) => larguraPapelMm == 58 ? 32 : 42;

    /// <summary>O texto partido em linhas que cabem na impressora.</summary>
    public static IReadOnlyList<string> Linhas(string texto, int colunas)
    {
        var linhas = new List<string>();

        // CRLF is converted before lone CR, so that each CRLF does not produce an extra empty
        // line.
        foreach (var paragrafo in texto.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n'))
        {
            // Trailing spaces are removed after conversion, which also catches tabs that have been
            // turned into spaces.
            var limpo = Ascii(paragrafo).TrimEnd();

            // Parágrafo vazio é uma linha, não some: o recibo usa os brancos de separação entre blocos.
            if (limpo.Length == 0)
            {
                linhas.Add("");
                continue;
            }

            // Lines are cut hard every colunas characters, even in the middle of a word. For
            // example, 70 characters at 32 columns give 32, 32 and 6.
            for (var i = 0; i < limpo.Length; i += colunas)
            {
                linhas.Add(limpo.Substring(i, Math.Min(colunas, limpo.Length - i)));
            }
        }

        // Only trailing blank lines are dropped, so the cut does not come after empty paper. Blank
        // lines between blocks are kept.
        while (linhas.Count > 0 && linhas[^1].Length == 0)
        {
            linhas.RemoveAt(linhas.Count - 1);
        }

        return linhas;
    }

    /// <summary>Monta o fluxo de bytes para a impressora.</summary>
    public static byte[] EscPos(string texto, int larguraPapelMm, bool corte = true)
    {
        using var fluxo = new MemoryStream();
        fluxo.Write(Inicio);

        foreach (var linha in Linhas(texto, Colunas(larguraPapelMm)))
        {
            // Linhas has already reduced everything to printable ASCII, so this encoding loses no
            // characters.
            fluxo.Write(Encoding.ASCII.GetBytes(linha));
            fluxo.WriteByte(0x0A);
        }

        if (corte)
        {
            fluxo.Write(Corte);
        }

        return fluxo.ToArray();
    }

    /// <summary>Troca acentos pelo caractere base e tira o que não é ASCII imprimível.</summary>
    private static string Ascii(string texto)
    {
        var saida = new StringBuilder(texto.Length);

        // FormD separates accents from their letters, so "ã" becomes "a" plus a mark, which is
        // then skipped.
        foreach (var caractere in texto.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(caractere) == UnicodeCategory.NonSpacingMark)
            {
                continue; // o acento combinado que sobrou da decomposição
            }

            saida.Append(caractere switch
            {
                >= ' ' and <= '~' => caractere,
                '\t' => ' ',
                _ => '?',
            });
        }

        return saida.ToString();
    }
}
