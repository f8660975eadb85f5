using PelraLia.Agent;
using Xunit;

namespace PelraLia.Tests.Agente;

public sealed class ConfiguracaoTests : IDisposable
{
    private readonly string _pasta = Directory.CreateTempSubdirectory("pelralia-configuracao-").FullName;

    public void Dispose() => Directory.Delete(_pasta, recursive: true);

    [Fact]
    public void SemOArquivoValemOsPadroes()
    {
        var configuracao = ConfiguracaoDoAgente.Carregar(_pasta);

        Assert.Equal(new ConfiguracaoDoAgente().Porta, configuracao.Porta);
        Assert.Null(configuracao.Tef);
        Assert.Null(configuracao.ErroNoHub);
    }

    [Fact]
    public void OArquivoTrocaSoOQueTraz()
    {
        File.WriteAllText(Path.Combine(_pasta, ConfiguracaoDoAgente.NomeDoArquivo), """
            { "porta": 18000, "origens": ["https://caixa.example"], "tef": {},
              "hub": { "nuvem": "http://nuvem.example", "intervaloDoRelatoSegundos": 5 } }
            """);

        var configuracao = ConfiguracaoDoAgente.Carregar(_pasta);

        Assert.Equal(18000, configuracao.Porta);
        Assert.Equal(["https://caixa.example"], configuracao.Origens);
        Assert.Equal(new ConfiguracaoDoAgente().PastaDeDados, configuracao.PastaDeDados);
        Assert.NotNull(configuracao.Tef);
        Assert.Equal(5, configuracao.Hub.IntervaloDoRelatoSegundos);
        Assert.True(configuracao.Hub.ImprimirViaTardia);
        // http só no próprio computador: a seção do hub não vale, e o Conector sobe assim mesmo.
        Assert.NotNull(configuracao.ErroNoHub);
    }
}
