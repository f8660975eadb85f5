using System.Text.Json;
using PelraLia.Agent.Tef;
using PelraLia.Hub.Agente;
using Xunit;
using FinanciamentoDoHub = PelraLia.Hub.Tef.FinanciamentoTef;
using FormaDoHub = PelraLia.Hub.Tef.FormaTef;
using OriginalDoCancelamento = PelraLia.Hub.Tef.OriginalDoCancelamento;
using TipoDoHub = PelraLia.Hub.Tef.TipoDeOperacaoTef;

namespace PelraLia.Tests.Tef;

/// <summary>
/// A conferência da ordem no agente (CanalHubAgente.Conferir) sobre ordens que o próprio Hub monta (OrdemTef):
/// o hash canônico do Hub e o do agente têm de dar o mesmo texto.
/// </summary>
public sealed class CanalHubTests
{
    private const string Provedor = "ELGIN_TEF_WEB";

    public static TheoryData<string> Ordens => new() { "debito", "parcelado", "cancelamento" };

    private static OrdemTef Ordem(string qual) => qual switch
    {
        "debito" => Nova(TipoDoHub.Venda, 12.50m) with { Forma = FormaDoHub.Debito },
        "parcelado" => Nova(TipoDoHub.Venda, 1234.05m) with
        {
            Forma = FormaDoHub.CreditoParcelado, Parcelas = 3, Financiamento = FinanciamentoDoHub.Emissor,
        },
        _ => Nova(TipoDoHub.Cancelamento, 10.50m) with
        {
            Original = new OriginalDoCancelamento("123456", 10.50m, "2026-05-31T14:03:07"),
        },
    };

    private static OrdemTef Nova(TipoDoHub funcao, decimal valor) => new()
    {
        OperationId = Guid.CreateVersion7().ToString(),
        DeviceOperationId = Guid.CreateVersion7().ToString(),
        Funcao = funcao,
        Valor = valor,
    };

    /// <summary>A ordem como chega ao agente: o JSON do Hub lido com as opções do canal.</summary>
    private static DeviceTefOrder NoAgente(OrdemTef ordem)
        => JsonSerializer.Deserialize<DeviceTefOrder>(ordem.ParaJson().ToJsonString(), CanalHubAgente.Json)!;

    [Theory]
    [MemberData(nameof(Ordens))]
    public void AOrdemDoHubPassaComOHashDoHub(string qual)
    {
        var ordem = Ordem(qual);

        var (tipo, p) = CanalHubAgente.Conferir(NoAgente(ordem), Provedor);

        Assert.Equal(ordem.Funcao == TipoDoHub.Venda ? TipoDeOperacaoTef.Venda : TipoDeOperacaoTef.Cancelamento, tipo);
        Assert.Equal(ordem.Valor, p.Valor);
        Assert.Equal(ordem.Parcelas, p.Parcelas);
        Assert.Equal(ordem.Original?.Nsu, p.NsuOriginal);
    }

    [Fact]
    public void UmCorpoQueNaoEODoHashERecusado()
    {
        var ordem = Ordem("debito");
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
        var ordem = NoAgente(Ordem("debito")) with { ProtocolVersion = versao };

        var recusa = Assert.Throws<RecusaDoTef>(() => CanalHubAgente.Conferir(ordem, Provedor));

        Assert.Equal((codigo, status), (recusa.Codigo, recusa.Status));
    }
}
