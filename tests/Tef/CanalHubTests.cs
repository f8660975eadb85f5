using System.Text.Json;
using PelraLia.Agent.Tef;
using PelraLia.Hub.Agente;
using Xunit;
using FormaDoHub = PelraLia.Hub.Tef.FormaTef;
using TipoDoHub = PelraLia.Hub.Tef.TipoDeOperacaoTef;

namespace PelraLia.Tests.Tef;

/// <summary>
/// A conferência da ordem no agente (CanalHubAgente.Conferir) sobre uma ordem que o próprio Hub monta (OrdemTef):
/// o que não confere com ela é recusado.
/// </summary>
public sealed class CanalHubTests
{
    private const string Provedor = "ELGIN_TEF_WEB";

    private static OrdemTef Debito() => new()
    {
        OperationId = Guid.CreateVersion7().ToString(),
        DeviceOperationId = Guid.CreateVersion7().ToString(),
        Funcao = TipoDoHub.Venda,
        Valor = 12.50m,
        Forma = FormaDoHub.Debito,
    };

    /// <summary>A ordem como chega ao agente: o JSON do Hub lido com as opções do canal.</summary>
    private static DeviceTefOrder NoAgente(OrdemTef ordem)
        => JsonSerializer.Deserialize<DeviceTefOrder>(ordem.ParaJson().ToJsonString(), CanalHubAgente.Json)!;

    [Fact]
    public void UmCorpoQueNaoEODoHashERecusado()
    {
        var ordem = Debito();
        var chegou = NoAgente(ordem);
        // O hash de outra ordem, bem formado: só a conta do texto canônico o pega.
        var adulterada = chegou with { PayloadHash = (ordem with { Valor = 12.51m }).PayloadHash };

        var recusa = Assert.Throws<RecusaDoTef>(() => CanalHubAgente.Conferir(adulterada, Provedor));

        Assert.Equal("validation_failed", recusa.Codigo);
        Assert.Contains("payloadHash: não confere", recusa.Message);
    }

    [Theory]
    [InlineData(2, "protocol_unsupported", 426)]
    [InlineData(0, "validation_failed", 400)]
    public void OutraVersaoDoProtocoloERecusada(int versao, string codigo, int status)
    {
        var ordem = NoAgente(Debito()) with { ProtocolVersion = versao };

        var recusa = Assert.Throws<RecusaDoTef>(() => CanalHubAgente.Conferir(ordem, Provedor));

        Assert.Equal((codigo, status), (recusa.Codigo, recusa.Status));
    }
}
