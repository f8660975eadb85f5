using System.Text.Json.Nodes;
using PelraLia.Agent.Tef;
using Xunit;

namespace PelraLia.Tests.Tef;

/// <summary>
/// O cupom portável da Elgin: a leitura do envelope, o tipo pelo header, a tabela do desfecho e a redação do PAN.
/// </summary>
public sealed class RetornoElginTests
{
    [Theory]
    [InlineData("objeto")]
    [InlineData("texto")]
    public void OResultadoVemComoObjetoOuComoTextoJson(string como)
    {
        var tef = new JsonObject { ["ValorTotal"] = "1050", ["resultadoTransacao"] = 0, ["panMascarado"] = "411111******1111" };
        var resultado = new JsonObject
        {
            ["header"] = "CRT", ["id"] = "77", ["mensagem"] = "ok",
            ["tef"] = como == "objeto" ? tef : tef.ToJsonString(),
        };
        // Como texto, o "resultado" e o "tef" vêm em JSON dentro de JSON, com o BOM do terminal na frente.
        var corpo = new JsonObject { ["resultado"] = como == "objeto" ? resultado : "\uFEFF" + resultado.ToJsonString() }.ToJsonString();

        var e = RetornoElgin.Ler(corpo);

        Assert.NotNull(e);
        Assert.Equal(("CRT", "77", "ok"), (e.Header, e.Id, e.Mensagem));
        // Os nomes do "tef" sem caixa; número como o texto cru.
        Assert.Equal(("1050", "0", "411111******1111"), (e.Campo("valorTotal"), e.Campo("resultadoTransacao"), e.Campo("panmascarado")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("""{"resultado":""")]
    [InlineData("""{"resultado":5}""")]
    [InlineData("""{"resultado":"[1]"}""")]
    public void SemObjetoNoResultadoNaoHaEnvelope(string corpo) => Assert.Null(RetornoElgin.Ler(corpo));

    [Theory]
    [InlineData(" crt ", TipoDoRetornoTef.Venda)]
    [InlineData("Cnc", TipoDoRetornoTef.Cancelamento)]
    [InlineData("ADM", TipoDoRetornoTef.Administrativa)]
    [InlineData("XYZ", TipoDoRetornoTef.Outro)]
    [InlineData(null, TipoDoRetornoTef.Outro)]
    public void OHeaderDizOTipo(string? header, TipoDoRetornoTef tipo) => Assert.Equal(tipo, RetornoElgin.TipoDoHeader(header));

    [Theory]
    [InlineData("CRT", TipoDeOperacaoTef.Venda, DesfechoTef.Aprovada)]
    [InlineData("CNC", TipoDeOperacaoTef.Venda, DesfechoTef.Desconhecida)]
    [InlineData("ADM", TipoDeOperacaoTef.Venda, DesfechoTef.Desconhecida)]
    [InlineData("CRT", TipoDeOperacaoTef.Cancelamento, DesfechoTef.Desconhecida)]
    public void UmHeaderDeOutraOperacaoNaoEDesfechoDela(string header, TipoDeOperacaoTef esperado, DesfechoTef desfecho)
    {
        var e = new EnvelopeElgin
        {
            Header = header,
            Tef = new Dictionary<string, string> { ["resultadoTransacao"] = "0", ["mensagemResultado"] = "AUTORIZADO" },
        };

        Assert.Equal(desfecho, RetornoElgin.Desfecho(e, esperado));
    }

    [Theory]
    [InlineData("0", "AUTORIZADO 123456", DesfechoTef.Aprovada)]
    [InlineData(" 0 ", "autorizado", DesfechoTef.Desconhecida)]
    [InlineData("5", "TRANSACAO NEGADA", DesfechoTef.Negada)]
    [InlineData("5", "AUTORIZADO", DesfechoTef.Desconhecida)]
    [InlineData("", "OPERACAO CANCELADA", DesfechoTef.CanceladaNoTef)]
    [InlineData("", "AUTORIZADO", DesfechoTef.Desconhecida)]
    [InlineData(null, " ", DesfechoTef.Desconhecida)]
    public void ATabelaDoDesfecho(string? resultado, string? mensagem, DesfechoTef desfecho)
        => Assert.Equal(desfecho, RetornoElgin.Desfecho(resultado, mensagem));

    [Theory]
    // Trilha 1: o PAN fica nos quatro últimos; o nome e os dados, em asteriscos.
    [InlineData("%B4111111111111111^SILVA/JOAO^2512101?", "%B************1111^**********^*******?")]
    // Trilha 2, com "=" e com "D" diante de um PAN que passa no Luhn.
    [InlineData("x 4111111111111111=2512101 x", "x ************1111=******* x")]
    [InlineData("4111111111111111D2512101", "************1111D*******")]
    // PAN solto: só o que passa no Luhn, guardando espaços e hífens.
    [InlineData("cartao 4111 1111 1111 1111 ok", "cartao **** **** **** 1111 ok")]
    // Fora do Luhn fica como está: um NSU comprido não é cartão.
    [InlineData("NSU 4111111111111112", "NSU 4111111111111112")]
    [InlineData("4111111111111112D2512101", "4111111111111112D2512101")]
    public void OPanSaiMascarado(string texto, string mascarado) => Assert.Equal(mascarado, RetornoElgin.SemPan(texto));
}
