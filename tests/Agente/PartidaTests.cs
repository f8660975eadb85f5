using PelraLia.Agent;
using PelraLia.Agent.Janelas;
using PelraLia.Agent.Tef;
using Xunit;

namespace PelraLia.Tests.Agente;

/// <summary>O que a partida do Conector confere antes de subir: a cifra (<c>--conferir-cifra</c>) e a instância única.</summary>
public sealed class PartidaTests
{
    [Fact]
    public void AConferenciaDaCifraPassa()
    {
        Assert.Equal(ConferenciaDaCifra.Resultado.Ok, ConferenciaDaCifra.Executar());
    }

    [Fact]
    public void OSegundoConectorNaMesmaPastaNaoSobe()
    {
        var instancia = InstanciaDoConector.Para(new ConfiguracaoDoAgente { PastaDeDados = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) });

        using var primeiro = instancia.Tomar();

        Assert.NotNull(primeiro);
        Assert.Null(instancia.Tomar());
    }
}
