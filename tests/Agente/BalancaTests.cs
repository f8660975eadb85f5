/*
 * Feeds Latin-1 bytes to the two scale protocols and checks the readings they emit, and checks the
 * factory that picks a protocol by name. The Alimentar helper feeds each protocol in pieces, so a
 * test can split one frame across calls and see that unfinished input is kept until its terminator
 * arrives. Toledo frames run from STX to ETX, while continuous frames end at CR, LF, CR LF or ETX.
 */
using System.Text;
using PelraLia.Agent.Balanca;
using Xunit;

namespace PelraLia.Tests.Agente;

public sealed class BalancaTests
{
    private const char Stx = '\x02', Etx = '\x03';

    [Fact]
    public void ToledoLeOQuadroEntreStxEEtxMesmoPartido()
    {
        // Two decimal places turn the digits of "00125" into 125 hundredths, which is 1.25 kg. The
        // raw frame text is kept in the reading.
        var toledo = new ProtocoloToledo(casasDecimais: 2);

        // Ruído antes do STX sai; o quadro aberto espera o ETX.
        Assert.Empty(Alimentar(toledo, $"lixo{Stx}001"));
        // The frame began in the previous feed, so the protocol must hold its unfinished bytes
        // between calls.
        var pesagem = Assert.Single(Alimentar(toledo, $"25{Etx}"));
        Assert.Equal(new Pesagem(1.25m, EstadoDaPesagem.Estavel, "00125"), pesagem);

        // Com separador no quadro, as casas configuradas não valem.
        Assert.Equal(new Pesagem[] { new(2.5m, EstadoDaPesagem.Estavel, "2.500"), new(0, EstadoDaPesagem.Zero, "00000") },
            Alimentar(toledo, $"{Stx}2.500{Etx}{Stx}00000{Etx}"));
    }

    [Fact]
    public void ToledoDescartaOQueNaoTemStx()
    {
        var toledo = new ProtocoloToledo(casasDecimais: 3);

        // An ETX with no STX before it closes nothing, and the bytes after it start no frame.
        Assert.Empty(Alimentar(toledo, $"00125{Etx}ruido"));
        // An empty frame and a frame without digits give no reading.
        Assert.Empty(Alimentar(toledo, $"{Stx}{Etx}{Stx}--{Etx}"));
        // With three places, 1250 thousandths is 1.25 kg, so the noise fed earlier left nothing
        // behind.
        Assert.Equal(1.25m, Assert.Single(Alimentar(toledo, $"{Stx}01250{Etx}")).PesoKg);
    }

    [Theory]
    [InlineData("IIIII", 0, EstadoDaPesagem.Instavel)]
    [InlineData("SSSSS", 0, EstadoDaPesagem.AcimaDaCapacidade)]
    [InlineData("N0125", -1.25, EstadoDaPesagem.Negativo)]
    public void ToledoLeAsMarcasDoQuadro(string quadro, double peso, EstadoDaPesagem estado)
    {
        var pesagem = Assert.Single(Alimentar(new ProtocoloToledo(casasDecimais: 2), $"{Stx}{quadro}{Etx}"));

        // Attribute arguments cannot be decimal, so the expected weight arrives as a double and is
        // converted here.
        Assert.Equal(new Pesagem((decimal)peso, estado, quadro), pesagem);
    }

    [Fact]
    public void ContinuoComCamposLeOEstadoEOsGramas()
    {
        var continuo = new ProtocoloContinuo(casasDecimais: 3);

        // CR LF fecha um quadro só; o STX antes do texto não entra nele.
        Assert.Empty(Alimentar(continuo, "US,12"));
        Assert.Equal(new Pesagem[]
        {
            new(1.25m, EstadoDaPesagem.Instavel, "US,1250g"),
            new(1.25m, EstadoDaPesagem.Estavel, "ST,1.250kg"),
            new(-0.5m, EstadoDaPesagem.Negativo, "ST,-0.500kg"),
            new(0, EstadoDaPesagem.AcimaDaCapacidade, "OL,99.999kg"),
        }, Alimentar(continuo, $"50g\r\n{Stx}ST,1.250kg{Etx}ST,-0.500kg\nOL,99.999kg\r"));

        // Quilos sem separador seguem as casas configuradas; só os gramas são lidos sem casas.
        Assert.Equal(1.25m, Assert.Single(Alimentar(continuo, "ST,01250kg\n")).PesoKg);

        // Campo desconhecido e ST sem número não dão pesagem.
        Assert.Empty(Alimentar(continuo, "XX,1.000kg\nST,kg\n\u00ff\n"));
    }

    [Fact]
    public void ContinuoSemCamposSoEstabilizaNaTerceiraRepeticao()
    {
        var continuo = new ProtocoloContinuo(casasDecimais: 3);

        // The same weight three times in a row becomes stable, so 01250 gives Instavel, Instavel,
        // Estavel, Estavel. US,1250g is unstable by its field and restarts the count, and so does
        // the change to 02000, which then needs three repeats again.
        var estados = Alimentar(continuo, "01250\n01250\nXX,7\n01250\n01250\nUS,1250g\n01250\n02000\n02000\n02000\n")
            .Select(p => p.Estado);

        // O quadro descartado não mexe na contagem; o instável e o outro peso recomeçam.
        Assert.Equal(new[]
        {
            EstadoDaPesagem.Instavel, EstadoDaPesagem.Instavel, EstadoDaPesagem.Estavel, EstadoDaPesagem.Estavel,
            EstadoDaPesagem.Instavel, EstadoDaPesagem.Instavel,
            EstadoDaPesagem.Instavel, EstadoDaPesagem.Instavel, EstadoDaPesagem.Estavel,
        }, estados);
    }

    [Fact]
    public void CriaSoOProtocoloQueConhece()
    {
        Assert.IsType<ProtocoloToledo>(ProtocolosDaBalanca.Criar(new("COM3", ProtocolosDaBalanca.Toledo)));
        Assert.IsType<ProtocoloContinuo>(ProtocolosDaBalanca.Criar(new("COM3", ProtocolosDaBalanca.Filizola)));

        // A different spelling of the name, here lowercase "toledo", is refused with the code
        // scale_unavailable.
        var falha = Assert.Throws<FalhaDaBalanca>(() => ProtocolosDaBalanca.Criar(new("COM3", "toledo")));
        Assert.Equal("scale_unavailable", falha.Codigo);
    }

    private static IReadOnlyList<Pesagem> Alimentar(IProtocoloDeBalanca protocolo, string texto) =>
        protocolo.Alimentar(Encoding.Latin1.GetBytes(texto));
}
