using PelraLia.Agent.Impressao;
using Xunit;

namespace PelraLia.Tests.Agente;

public sealed class PapelDaEtiquetaTests
{
    [Fact]
    public void EscolheOFormularioMaisPerto()
    {
        FormularioDoDriver[] formularios =
        [
            new("A4", 210, 297),
            new("deitado", 25.5, 50),
            new("exato", 50, 25),
            new("exato de novo", 50, 25),
        ];

        // O mais perto ganha; no empate fica o primeiro.
        Assert.Equal(new PapelEscolhido(2, false), PapelDaEtiqueta.Escolher(50, 25, formularios));
        Assert.Equal(new PapelEscolhido(1, true), PapelDaEtiqueta.Escolher(50, 25, formularios[..2]));
        // No mesmo formulário, o retrato ganha do paisagem.
        Assert.Equal(new PapelEscolhido(0, false), PapelDaEtiqueta.Escolher(50, 50, [new("quadrado", 50, 50)]));
        // Até 1 mm de diferença num lado serve; passou disso, fica o personalizado.
        Assert.Equal(new PapelEscolhido(0, false), PapelDaEtiqueta.Escolher(50, 25, [new("no limite", 51, 25)]));
        Assert.Equal(new PapelEscolhido(null, false), PapelDaEtiqueta.Escolher(50, 25, [new("largo", 51.2, 25), formularios[0]]));
    }

    [Theory]
    [InlineData(52, 0, true)]    // a área passa do papel só na folga
    [InlineData(52.5, 0, false)] // passa mais que a folga
    [InlineData(48, 0, true)]    // sobra só a folga, sem margem informada
    [InlineData(47, 0, false)]
    [InlineData(29, 3, true)]    // com margem, sobra até a margem mais 15 mm
    [InlineData(28, 3, false)]
    public void ConfereAAreaQueODriverAdotou(double areaMm, double margemMm, bool confere)
    {
        var aviso = PapelDaEtiqueta.Conferir(50, 50, areaMm, areaMm, margemMm, margemMm);

        if (confere) Assert.Null(aviso);
        else Assert.Contains($"papel de 50 × 50 mm", aviso);
    }
}
