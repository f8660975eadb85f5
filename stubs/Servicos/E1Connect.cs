// Stand-in for the Elgin E1_Connect (the TEF Web service of the Elgin TEF Hub on 127.0.0.1:2001), which is
// not on this machine. It serves what ElginTefWeb calls and RetornoElgin reads, under /tef/v1/:
// POST venda/debito, venda/credito, adm/cancelamento and GET ultimo_retorno. Each answer is computed from the
// request. Amounts with a meaning of their own: 66.66 is declined; 77.77 drops the connection with no answer
// (nothing reaches the pinpad); 88.88 is approved on the pinpad at once, so it is the last result from then on,
// but the answer comes only 8 seconds later (time to stop ZaldaNia in the middle of a sale).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelraLia.Stubs;

public static class E1Connect
{
    public const decimal ValorNegado = 66.66m;
    public const decimal ValorSemResposta = 77.77m;
    public const decimal ValorDemorado = 88.88m;

    private sealed record Venda(string Nsu, string Data, long Centavos)
    {
        public bool Cancelada { get; set; }
    }

    private static readonly Lock Trava = new();
    private static readonly List<Venda> Vendas = [];
    private static long _nsu = 1000;
    private static JsonObject? _ultimo;

    public static void Mapear(WebApplication app)
    {
        var tef = app.MapGroup("/tef/v1");
        tef.MapPost("/venda/debito", (JsonObject corpo, HttpContext http) => Vender(corpo, credito: false, http));
        tef.MapPost("/venda/credito", (JsonObject corpo, HttpContext http) => Vender(corpo, credito: true, http));
        tef.MapPost("/adm/cancelamento", (JsonObject corpo) => Cancelar(corpo));
        tef.MapGet("/ultimo_retorno", () =>
        {
            lock (Trava)
                return Results.Json(_ultimo ?? Envelope("ADM", "NENHUMA TRANSACAO", new JsonObject()));
        });
    }

    private static async Task<IResult> Vender(JsonObject corpo, bool credito, HttpContext http)
    {
        if (Centavos(corpo) is not long centavos) return Results.BadRequest();
        var valor = centavos / 100m;
        if (valor == ValorSemResposta)
        {
            http.Abort();
            return Results.Empty;
        }

        var parcelas = credito ? Texto(corpo, "parcelas") ?? "1" : "1";
        var agora = DateTime.Now;
        var tef = new JsonObject
        {
            ["valorTotal"] = centavos.ToString(CultureInfo.InvariantCulture),
            ["dataHoraTransacao"] = agora.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            ["tipoCartao"] = credito ? "Credito" : "Debito",
            ["nomeBandeira"] = credito ? "VISA" : "VISA ELECTRON",
            ["formaPagamento"] = parcelas == "1" ? "A vista" : "Parcelado",
            ["numeroParcelas"] = parcelas,
        };
        if (parcelas != "1")
            tef["tipoFinanciamento"] = Texto(corpo, "financiamento") == "3" ? "Estabelecimento" : "Administradora";

        JsonObject envelope;
        lock (Trava)
        {
            var nsu = (++_nsu).ToString(CultureInfo.InvariantCulture);
            tef["nsuTerminal"] = nsu;
            tef["uniqueID"] = Guid.NewGuid().ToString("N");
            tef["panMascarado"] = "************" + nsu[^4..];
            tef["cnpjCredenciadora"] = "01027058000191";
            if (valor == ValorNegado)
            {
                tef["resultadoTransacao"] = "5";
                tef["mensagemResultado"] = "TRANSACAO NEGADA";
            }
            else
            {
                var autorizacao = (_nsu * 7919 % 1_000_000).ToString("000000", CultureInfo.InvariantCulture);
                tef["resultadoTransacao"] = "0";
                tef["mensagemResultado"] = "AUTORIZADO " + autorizacao;
                tef["codigoAutorizacao"] = autorizacao;
                Comprovantes(tef, "VENDA " + tef["tipoCartao"]);
                Vendas.Add(new Venda(nsu, agora.ToString("dd/MM/yy", CultureInfo.InvariantCulture), centavos));
            }
            _ultimo = envelope = Envelope("CRT", tef["mensagemResultado"]!.GetValue<string>(), tef);
        }
        if (valor == ValorDemorado) await Task.Delay(TimeSpan.FromSeconds(8));
        return Results.Json(envelope);
    }

    private static IResult Cancelar(JsonObject corpo)
    {
        if (Centavos(corpo) is not long centavos) return Results.BadRequest();
        lock (Trava)
        {
            var venda = Vendas.FirstOrDefault(v => v.Nsu == Texto(corpo, "nsu") && v.Data == Texto(corpo, "data") && !v.Cancelada);
            var nsu = (++_nsu).ToString(CultureInfo.InvariantCulture);
            var tef = new JsonObject
            {
                ["valorTotal"] = centavos.ToString(CultureInfo.InvariantCulture),
                ["dataHoraTransacao"] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                ["nsuTerminal"] = nsu,
                ["uniqueID"] = Guid.NewGuid().ToString("N"),
            };
            if (venda is null || venda.Centavos != centavos)
            {
                tef["resultadoTransacao"] = "8";
                tef["mensagemResultado"] = "TRANSACAO ORIGINAL NAO ENCONTRADA";
            }
            else
            {
                venda.Cancelada = true;
                tef["resultadoTransacao"] = "0";
                tef["mensagemResultado"] = "AUTORIZADO CANCELAMENTO";
                tef["codigoAutorizacao"] = venda.Nsu;
                Comprovantes(tef, "CANCELAMENTO DO NSU " + venda.Nsu);
            }
            return Results.Json(_ultimo = Envelope("CNC", tef["mensagemResultado"]!.GetValue<string>(), tef));
        }
    }

    private static JsonObject Envelope(string header, string mensagem, JsonObject tef) => new()
    {
        ["resultado"] = new JsonObject
        {
            ["header"] = header,
            ["id"] = Guid.NewGuid().ToString(),
            ["mensagem"] = mensagem,
            ["tef"] = tef,
        },
    };

    private static void Comprovantes(JsonObject tef, string titulo)
    {
        var corpo = $"{titulo}\n{tef["nomeBandeira"]} {tef["panMascarado"]}\n" +
                    $"VALOR R$ {long.Parse(tef["valorTotal"]!.GetValue<string>(), CultureInfo.InvariantCulture) / 100m:0.00}\n" +
                    $"NSU {tef["nsuTerminal"]} AUT {tef["codigoAutorizacao"]}\n{tef["dataHoraTransacao"]}\n";
        tef["comprovanteDiferenciadoPortador"] = "VIA DO CLIENTE\n" + corpo;
        tef["comprovanteDiferenciadoLoja"] = "VIA DO ESTABELECIMENTO\n" + corpo;
    }

    // "12.34" (reais, ponto decimal) em centavos; fora disso: null.
    private static long? Centavos(JsonObject corpo) =>
        decimal.TryParse(Texto(corpo, "valor"), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) && v > 0
            ? (long)(v * 100)
            : null;

    private static string? Texto(JsonObject corpo, string nome) =>
        corpo[nome] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
}
