/*
 * Checks ViaEmTexto.EscPos byte for byte. Text sits between the ESC/POS initialize command and an
 * optional cut, tabs and CR LF are normalized, accents are stripped, other non-ASCII becomes "?",
 * and lines break at the paper width.
 */
using System.Text;
using PelraLia.Agent.Impressao;
using Xunit;

namespace PelraLia.Tests.Agente;

public sealed class ViaEmTextoTests
{
    private static readonly byte[] Inicio = [0x1B, 0x40];
    /// <summary>
    /// GS V 66 0, the ESC/POS feed-and-cut command; it is absent when corte is false.
    /// </summary>
    private static readonly byte[] Corte = [0x1D, 0x56, 0x42, 0x00];

    [Fact]
    public void IniciaTiraOsAcentosECorta()
    {
        var bytes = ViaEmTexto.EscPos("Pão de queijo\tçé\r\n\r\nTotal € 5\n\n\n", 80);

        // O branco entre blocos fica; os do fim, não; o que não é ASCII vira "?".
        Assert.Equal(Inicio.Concat(Ascii("Pao de queijo ce\n\nTotal ? 5\n")).Concat(Corte), bytes);
    }

    [Fact]
    public void SemCorteAcabaNaUltimaLinha()
    {
        Assert.Equal(Inicio.Concat(Ascii("via\n")), ViaEmTexto.EscPos("via", 80, corte: false));
    }

    [Theory]
    [InlineData(58, new[] { 32, 32, 6 })]
    [InlineData(80, new[] { 42, 28 })]
    public void ParteNaLarguraDoPapel(int larguraMm, int[] tamanhos)
    {
        var linhas = Encoding.ASCII.GetString(ViaEmTexto.EscPos(new string('x', 70), larguraMm, corte: false)[Inicio.Length..])
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(tamanhos, linhas.Select(l => l.Length));
    }

    private static byte[] Ascii(string texto) => Encoding.ASCII.GetBytes(texto);
}
