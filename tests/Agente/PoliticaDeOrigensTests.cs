/*
 * Checks PoliticaDeOrigens against a configuration that lists one origin with a trailing slash.
 * That origin passes whatever its case, surrounding spaces or trailing slash, and a different port
 * or null fails, with or without local origins. Loopback origins on any port pass only when
 * PermitirOrigensLocais is set, and a path, a lookalike host or the file scheme never pass.
 */
using PelraLia.Agent;
using Xunit;

namespace PelraLia.Tests.Agente;

public sealed class PoliticaDeOrigensTests
{
    [Theory]
    [InlineData("https://caixa.example", true)]
    [InlineData(" HTTPS://Caixa.Example/ ", true)]
    [InlineData("https://caixa.example:8443", false)]
    [InlineData(null, false)]
    public void ListadaPassaEEstrangeiraNao(string? origem, bool permite)
    {
        foreach (var locais in new[] { false, true })
            Assert.Equal(permite, Politica(locais).Permite(origem));
    }

    [Theory]
    [InlineData("http://localhost:5173", true)]
    [InlineData("http://127.0.0.1:8080/", true)]
    [InlineData("https://[::1]:3000", true)]
    [InlineData("http://localhost:5173/caixa", false)]
    [InlineData("http://localhost.outra.example", false)]
    [InlineData("file://localhost", false)]
    public void LocalSoQuandoAConfiguracaoDeixa(string origem, bool permite)
    {
        Assert.False(Politica(locais: false).Permite(origem));
        Assert.Equal(permite, Politica(locais: true).Permite(origem));
    }

    private static PoliticaDeOrigens Politica(bool locais) => new(new ConfiguracaoDoAgente
    {
        Origens = ["https://caixa.example/"],
        PermitirOrigensLocais = locais,
    });
}
