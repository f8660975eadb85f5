namespace PelraLia.Agent.Impressao;

/// <summary>
/// Onde a página fica sobre a largura imprimível da bobina: a parte da largura que a cabeça
/// alcança.
/// </summary>
public static class AreaDaCabeca
{
    /// <summary>
    /// A largura imprimível para a bobina: 72 mm na de 80, 48 mm na de 58 e, nas outras, 8 mm a
    /// menos que a bobina, com no mínimo 10 mm.
    /// </summary>
    public static double LarguraMm(double larguraDaBobinaMm)
    {
        // Rounding makes 79.6 count as 80.
        var bobina = Math.Round(larguraDaBobinaMm);
        var margemMorta = bobina switch { 80 => 8, 58 => 10, _ => 8 };
        // 80 gives 72, 58 gives 48, 60 gives 52, and 15 gives the 10 mm minimum.
        return Math.Max(10, bobina - margemMorta);
    }

    /// <summary>A página sobre a imprimível do driver, no miolo.</summary>
    public static (double DeslocamentoXmm, double LarguraImprimivelMm) Posicionar(
        double larguraDaPaginaMm, double larguraImprimivelDoDriverMm)
    {
        // A largura imprimível não passa da do driver; o deslocamento centraliza a página nela.
        var imprimivel = Math.Min(larguraImprimivelDoDriverMm, LarguraMm(larguraDaPaginaMm));
        // With an 80 mm page and a 72 mm driver width, the width used is 72 and the offset is (72
        // - 80) / 2 = -4 mm. The offset is negative or zero whenever the page is wider than that
        // width.
        return ((imprimivel - larguraDaPaginaMm) / 2, imprimivel);
    }
}
