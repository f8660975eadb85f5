using System.Globalization;

namespace PelraLia.Agent.Impressao;

/// <summary>
/// Escolhe o formulário de papel de uma etiqueta a partir do que o driver oferece
/// (<c>PrinterSettings.PaperSizes</c>) e do tamanho que ela pede.
/// </summary>
public static class PapelDaEtiqueta
{
    /// <summary>
    /// A form counts as a match only when both sides differ from the requested size by at most this
    /// many millimetres, in the chosen orientation.
    /// </summary>
    public const double ToleranciaDoFormularioMm = 1;

    /// <summary>
    /// Quanto pode sobrar entre o papel e a caixa de impressão quando o driver não informa margem.
    /// </summary>
    public const double FolgaMm = 2;

    /// <summary>O quanto a folga pode passar da margem da impressora quando ela informa margem.</summary>
    public const double MargemDoOutroLadoMm = 15;

    /// <summary>
    /// At 203 dpi, a 100 × 150 mm page is about 930,000 dots, far below this ceiling.
    /// </summary>
    public const long PontosPorPagina = 13000000L;

    /// <summary>
    /// O formulário e se precisa <c>DMORIENT_LANDSCAPE</c>, ou nenhum formulário se nenhum cabe.
    /// </summary>
    /// <remarks>
    /// Tenta o retrato e o paisagem só entre os formulários que o driver declara; fica com o que
    /// difere menos do tamanho pedido, dentro de <see cref="ToleranciaDoFormularioMm"/>.
    /// </remarks>
    public static PapelEscolhido Escolher(double larguraMm, double alturaMm, IReadOnlyList<FormularioDoDriver> formularios)
    {
        (int Indice, bool Paisagem, double Falta)? melhor = null;

        for (var i = 0; i < formularios.Count; i++)
        {
            var formulario = formularios[i];
            // Forms the driver reports with zero or negative size are skipped so they can never
            // count as a match.
            if (formulario.LarguraMm <= 0 || formulario.AlturaMm <= 0) continue;

            foreach (var paisagem in new[] { false, true })
            {
                // The gap is the larger of the two side differences. For example, a 50 × 25 label
                // on a 25 × 51 form is 1 mm off in landscape and 26 mm off in portrait.
                var falta = paisagem
                    ? Math.Max(Math.Abs(formulario.LarguraMm - alturaMm), Math.Abs(formulario.AlturaMm - larguraMm))
                    : Math.Max(Math.Abs(formulario.LarguraMm - larguraMm), Math.Abs(formulario.AlturaMm - alturaMm));

                if (falta > ToleranciaDoFormularioMm) continue;

                // The comparison is strict, so on a tie the earlier form wins, and portrait wins
                // over landscape for the same form.
                if (melhor is null || falta < melhor.Value.Falta) melhor = (i, paisagem, falta);
            }
        }

        return melhor is { } escolhido
            ? new PapelEscolhido(escolhido.Indice, escolhido.Paisagem)
            : new PapelEscolhido(null, false);
    }

    /// <param name="areaLarguraMm">A largura que o driver diz que cabe (<c>PageSettings.PrintableArea</c>).</param>
    /// <param name="areaAlturaMm">A altura que o driver diz que cabe.</param>
    /// <param name="margemXMm">A margem horizontal da impressora (<c>PageSettings.HardMarginX</c>).</param>
    /// <param name="margemYMm">A margem vertical da impressora.</param>
    /// <returns>
    /// <c>null</c> se o papel do driver deu certo; senão o aviso de que o driver não adotou o
    /// papel pedido.
    /// </returns>
    public static string? Conferir(double larguraMm, double alturaMm, double areaLarguraMm, double areaAlturaMm, double margemXMm, double margemYMm)
    {
        if (Confere(larguraMm, margemXMm, areaLarguraMm) && Confere(alturaMm, margemYMm, areaAlturaMm)) return null;

        return $"a impressora não adotou o papel de {Medida(larguraMm, alturaMm)}: o driver informa uma área de impressão de {Medida(areaLarguraMm, areaAlturaMm)}. "
            + "A etiqueta foi enviada em tamanho real, a partir do canto do papel, sem reescalar — "
            + "confira o tamanho do papel nas preferências da impressora";
    }

    private static bool Confere(double paginaMm, double margemMm, double areaMm)
    {
        // The gap is what is left of the page after the printer margin and the printable area. It
        // is negative when the driver's area is larger than the paper.
        var folga = paginaMm - margemMm - areaMm;

        // A caixa de impressão maior que o papel em mais que a folga não confere.
        if (folga < -FolgaMm) return false;

        // Com margem informada, aceita até a margem mais MargemDoOutroLadoMm; sem ela, só a folga.
        return folga <= (margemMm > 0.5 ? margemMm + MargemDoOutroLadoMm : FolgaMm);
    }

    /// <summary>Medida como o operador a lê na etiqueta física — "51,6 × 25 mm".</summary>
    public static string Medida(double larguraMm, double alturaMm)
        => $"{Numero(larguraMm)} × {Numero(alturaMm)} mm";

    /// <summary>
    /// A comma is used as the decimal separator to match the operator's locale regardless of the
    /// machine's culture. For example, 51.62 becomes "51,6".
    /// </summary>
    private static string Numero(double mm) => Math.Round(mm, 1).ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',');
}
