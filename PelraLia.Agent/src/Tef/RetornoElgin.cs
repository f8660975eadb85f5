using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PelraLia.Agent.Tef;

// O envelope portável que o TEF devolve: { "header", "id", "mensagem", "tef": {...} }, com
// cada campo como TEXTO.
internal sealed class EnvelopeElgin
{
    public string? Header { get; init; }
    public string? Id { get; init; }
    public string? Mensagem { get; init; }
    public required IReadOnlyDictionary<string, string> Tef { get; init; }

    // O campo do cupom; sem o campo ou em branco: null (a leitura trata "vazio" como "ausente").
    public string? Campo(string nome) => Tef.TryGetValue(nome, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
}

// O cupom portável da Elgin: leitura do envelope, normalização dos campos, redação do PAN e
// classificação do desfecho.
internal static partial class RetornoElgin
{
    // Teto de cada via do comprovante: o que passar disso é cortado.
    public const int TamanhoMaximoDaVia = 8_000;

    private static readonly JsonDocumentOptions Opcoes = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    private static readonly string[] FormatosDeDataHora =
        ["dd/MM/yyyy HH:mm:ss", "dd/MM/yy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yy HH:mm"];

    // Lê o envelope desde o corpo devolvido: “resultado” pode vir como OBJETO ou como STRING
    // JSON. Vazio/sem objeto/JSON inválido: null.
    public static EnvelopeElgin? Ler(string? corpo)
    {
        try
        {
            using var doc = Documento(corpo);
            if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            if (!Propriedade(doc.RootElement, "resultado", out var resultado))
                return null;

            if (resultado.ValueKind == JsonValueKind.Object)
                return Extrair(resultado);
            if (resultado.ValueKind != JsonValueKind.String)
                return null;

            // A string that holds an object is parsed a second time; any other content gives null.
            using var interno = Documento(resultado.GetString());
            return interno is not null && interno.RootElement.ValueKind == JsonValueKind.Object
                ? Extrair(interno.RootElement)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // O tipo de retorno pelo header, sem diferenciar caixa: "CRT", "CNC", "ADM".
    public static TipoDoRetornoTef TipoDoHeader(string? header) => header?.Trim().ToUpperInvariant() switch
    {
        "CRT" => TipoDoRetornoTef.Venda,
        "CNC" => TipoDoRetornoTef.Cancelamento,
        "ADM" => TipoDoRetornoTef.Administrativa,
        _ => TipoDoRetornoTef.Outro,
    };

    // Header que NÃO confere com a operação executada (ADM numa venda, CRT num cancelamento, ou
    // qualquer coisa fora dos conhecidos) não é desfecho dela.
    public static bool Confere(TipoDoRetornoTef tipo, TipoDeOperacaoTef esperado) =>
        tipo switch
        {
            TipoDoRetornoTef.Venda => esperado == TipoDeOperacaoTef.Venda,
            TipoDoRetornoTef.Cancelamento => esperado == TipoDeOperacaoTef.Cancelamento,
            _ => false,
        };

    // O desfecho da operação pelo “resultadoTransacao” e pela “mensagemResultado” (autorizada
    // quando começa com AUTORIZADO).
    public static DesfechoTef Desfecho(string? resultadoTransacao, string? mensagemResultado)
    {
        var mensagem = mensagemResultado?.Trim();
        // Ordinal and case-sensitive: "autorizado" in lower case does not count as authorization.
        var autorizado = mensagem?.StartsWith("AUTORIZADO", StringComparison.Ordinal) == true;

        var resultado = resultadoTransacao?.Trim();
        return !string.IsNullOrEmpty(resultado)
            ? resultado == "0"
                // “0” só é aprovação com a mensagem de autorização; sem ela, desconhecida.
                ? (autorizado ? DesfechoTef.Aprovada : DesfechoTef.Desconhecida)
                // Código diferente de 0: negada, a não ser que a mensagem diga AUTORIZADO
                // (contraditório: desconhecida).
                : autorizado ? DesfechoTef.Desconhecida : DesfechoTef.Negada
            // Resultado em branco: com autorização ou sem mensagem nenhuma não há como decidir
            // (desconhecida); com outra mensagem, cancelada no TEF.
            : autorizado || string.IsNullOrEmpty(mensagem) ? DesfechoTef.Desconhecida : DesfechoTef.CanceladaNoTef;
    }

    /// <summary>
    /// The header is checked first; an envelope for another kind of operation is never treated as
    /// approved or denied, whatever its result fields say.
    /// </summary>
    public static DesfechoTef Desfecho(EnvelopeElgin e, TipoDeOperacaoTef esperado) =>
        !Confere(TipoDoHeader(e.Header), esperado)
            ? DesfechoTef.Desconhecida
            : Desfecho(e.Campo("resultadoTransacao"), e.Campo("mensagemResultado"));

    // O resultado normalizado: valor decimal, data com offset, campos de texto em uma linha, a
    // redação do PAN aplicada em todos os campos de texto e nas vias, e os campos vazios como
    // ausência.
    public static ResultadoTef Resultado(EnvelopeElgin e, TipoDeOperacaoTef tipo, TimeZoneInfo fuso)
    {
        // Parcelado só com quantidade VÁLIDA (1-99): lixo no campo fica sem quantidade.
        var parcelas = int.TryParse(e.Campo("numeroParcelas"), NumberStyles.None, CultureInfo.InvariantCulture,
            out var p) && p is >= 1 and <= 99
            ? p
            : (int?)null;
        // Parcelas is already limited to 1-99 here, so a junk installment field cannot turn a sale
        // into installments on its own.
        var forma = Forma(e.Campo("tipoCartao"), e.Campo("formaPagamento"), parcelas);

        // A credenciadora só com os 14 dígitos do CNPJ; fora disso: null.
        var cnpj = SoDigitos(e.Campo("cnpjCredenciadora"));
        return new ResultadoTef
        {
            Tipo = tipo,
            Provedor = ElginTefWeb.NomeDoProvedor,
            Nsu = SemPan(UmaLinha(e.Campo("nsuTerminal"), 40)),
            CodigoDeControle = SemPan(UmaLinha(e.Campo("uniqueID"), 60)),
            CodigoDeAutorizacao = SemPan(UmaLinha(e.Campo("codigoAutorizacao"), 40)),
            NomeDaBandeira = SemPan(UmaLinha(e.Campo("nomeBandeira"), 60)),
            CnpjDaCredenciadora = cnpj?.Length == 14 ? cnpj : null,
            Forma = forma,
            Parcelas = parcelas,
            // O financiamento SÓ é lido no crédito parcelado.
            Financiamento = forma == FormaDoTef.CreditoParcelado ? Financiamento(e.Campo("tipoFinanciamento")) : null,
            Valor = Centavos(e.Campo("valorTotal")),
            DataHora = DataHora(e.Campo("dataHoraTransacao"), fuso),
            UltimosDigitos = UltimosQuatro(e.Campo("panMascarado")),
            MensagemDoProvedor = SemPan(Corte(e.Campo("mensagemResultado")?.Trim(), 500)),
            ViaDoCliente = SemPan(Corte(e.Campo("comprovanteDiferenciadoPortador"), TamanhoMaximoDaVia)),
            ViaDaLoja = SemPan(Corte(e.Campo("comprovanteDiferenciadoLoja"), TamanhoMaximoDaVia)),
        };
    }

    // Número com cara de PAN: 13 a 19 dígitos seguidos, ou grupos de quatro separados por espaço
    // ou hífen.
    [GeneratedRegex("(?<![0-9])(?:[0-9]{13,19}|[0-9]{4}(?:[ -][0-9]{4}){2}[ -][0-9]{1,7})(?![0-9])")]
    private static partial Regex ParecePan();

    // Trilha 2: PAN, separador (“=” ou “D” antes de quatro dígitos) e os dados que seguem.
    [GeneratedRegex(@"(?<![0-9])(?<pan>[0-9]{12,19})(?<sep>=|D(?=[0-9]{4}))(?<dados>[0-9]{4,}F?)")]
    private static partial Regex Trilha2();

    // Trilha 1: “%B” ou “B” isolado, PAN, “^NOME^”, os dados e o “?” final opcional.
    [GeneratedRegex(@"(?<inicio>%B|(?<![0-9A-Za-z])B)(?<pan>[0-9]{12,19})\^(?<nome>[^\^\r\n]{0,40})\^(?<dados>[^\r\n?]*)(?<fim>\??)")]
    private static partial Regex Trilha1();

    internal static string? SemPan(string? texto)
    {
        if (string.IsNullOrEmpty(texto))
            return texto;
        // Track 1 runs first, then track 2, then loose PANs; masking a track first leaves only
        // asterisks and four digits, so the looser patterns below no longer see a full card number
        // inside it.
        texto = Trilha1().Replace(texto, m =>
            // Do PAN ficam os quatro últimos; o nome do portador e os dados saem em asteriscos.
            m.Groups["inicio"].Value + MascararPan(m.Groups["pan"].Value)
            + "^" + Asteriscos(m.Groups["nome"].Value) + "^" + Asteriscos(m.Groups["dados"].Value)
            + m.Groups["fim"].Value);
        texto = Trilha2().Replace(texto, m =>
        {
            var pan = m.Groups["pan"].Value;
            // Com “D” como separador, só é trilha quando o número passa no Luhn.
            if (m.Groups["sep"].Value == "D" && !Luhn(pan))
                return m.Value;
            return MascararPan(pan) + m.Groups["sep"].Value + Asteriscos(m.Groups["dados"].Value);
        });
        return ParecePan().Replace(texto, m =>
        {
            // Conta os DÍGITOS do trecho (e não o tamanho, que inclui espaços e hífens); só o que
            // passa no Luhn é mascarado, ficando os quatro últimos dígitos.
            var digitos = m.Value.Where(char.IsAsciiDigit).ToArray();
            // The loose pattern can match grouped text with fewer than 13 digits, such as four,
            // four, four and one; this count keeps masking to real PAN lengths.
            if (digitos.Length is < 13 or > 19 || !Luhn(digitos))
                return m.Value;
            // Example: "4111 1111 1111 1111" has 16 digits, so the first 12 digits become
            // asterisks while the spaces are kept, giving "**** **** **** 1111".
            int faltam = digitos.Length - 4;
            var sb = new StringBuilder(m.Value.Length);
            foreach (var c in m.Value)
            {
                if (char.IsAsciiDigit(c) && faltam > 0)
                {
                    sb.Append('*');
                    faltam--;
                }
                else
                    sb.Append(c);
            }
            return sb.ToString();
        });
    }

    /// <summary>
    /// The caller's pattern guarantees at least 12 digits, so the length minus four is never
    /// negative.
    /// </summary>
    private static string MascararPan(string pan) =>
        new string('*', pan.Length - 4) + pan[^4..];

    private static string Asteriscos(string texto) =>
        new('*', texto.Length);

    // A prova de Luhn sobre os dígitos: a soma, dobrando um sim um não a partir da direita,
    // é múltiplo de dez.
    internal static bool Luhn(ReadOnlySpan<char> digitos)
    {
        int soma = 0;
        for (int i = 0; i < digitos.Length; i++)
        {
            // Reads from the right, so the check digit has index 0 and every odd index is doubled.
            // Example: 7 doubled is 14, counted as 5.
            var c = digitos[^(1 + i)] - '0';
            if (i % 2 == 1)
            {
                c *= 2;
                if (c > 9)
                    c -= 9;
            }
            soma += c;
        }
        return soma % 10 == 0;
    }

    // Centavos inteiros em texto (“150035”) para o valor decimal (1500,35); vazio ou não
    // numérico: null.
    internal static decimal? Centavos(string? texto) =>
        long.TryParse(texto?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var centavos)
            ? centavos / 100m
            : null;

    // Data e hora do cupom nos formatos brasileiros, com o offset do fuso do PDV naquele
    // instante; fora dos formatos: null.
    internal static DateTimeOffset? DataHora(string? texto, TimeZoneInfo fuso) =>
        DateTime.TryParseExact(texto?.Trim(), FormatosDeDataHora, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dt)
            ? new DateTimeOffset(dt, fuso.GetUtcOffset(dt))
            : null;

    // Os quatro dígitos finais do PAN mascarado; fora do formato: null (nada de palpite).
    internal static string? UltimosQuatro(string? pan)
    {
        var n = pan?.Trim();
        if (n is null || n.Length < 4)
            return null;
        var q = n[^4..];
        // Masked PANs end in digits; a last four holding "*" or letters means the format was not
        // recognised.
        return q.All(char.IsAsciiDigit) ? q : null;
    }

    // Tipo do cartão normalizado: débito, ou crédito à vista/parcelado (pela forma de pagamento
    // ou por mais de uma parcela); outro: null.
    private static FormaDoTef? Forma(string? tipoCartao, string? formaPagamento, int? parcelas)
    {
        var tipo = Simples(tipoCartao);
        // Debit is checked before credit, so a text that contains both words is taken as debit.
        if (tipo.Contains("debito", StringComparison.Ordinal))
            return FormaDoTef.Debito;
        if (!tipo.Contains("credito", StringComparison.Ordinal))
            return null;
        // Spaces are removed so that "parcelado" written with spaces still matches.
        var parcelado = Simples(formaPagamento).Replace(" ", "", StringComparison.Ordinal) == "parcelado"
            || parcelas is > 1;
        return parcelado ? FormaDoTef.CreditoParcelado : FormaDoTef.Credito;
    }

    // Quem financia o parcelado: a loja (estabelecimento) ou o emissor (administradora).
    private static FinanciamentoTef? Financiamento(string? texto)
    {
        var t = Simples(texto);
        if (t.Length == 0)
            return null;
        if (t.Contains("estabelecimento", StringComparison.Ordinal) || t.Contains("loja", StringComparison.Ordinal))
            return FinanciamentoTef.Loja;
        if (t.Contains("administradora", StringComparison.Ordinal) || t.Contains("emissor", StringComparison.Ordinal))
            return FinanciamentoTef.Emissor;
        return null; // Outro valor: nada de chute.
    }

    // Campo em uma linha só: quebras/tabs viram espaço; corte por CARACTERE. Vazio: null.
    private static string? UmaLinha(string? texto, int maximo)
    {
        if (texto is null)
            return null;
        // TrimEntries together with RemoveEmptyEntries joins the pieces with single spaces and
        // never leaves a double space where a blank line was.
        var plano = string.Join(' ', texto.Split(['\r', '\n', '\t'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // The trim after the cut removes a space that the cut may leave at the end.
        plano = Corte(plano, maximo)?.Trim();
        return string.IsNullOrEmpty(plano) ? null : plano;
    }

    // O texto cortado no máximo de caracteres; vazio: null.
    private static string? Corte(string? texto, int maximo) =>
        string.IsNullOrEmpty(texto) ? null : texto.Length > maximo ? texto[..maximo] : texto;

    // Só os dígitos do texto; sem nenhum: null.
    private static string? SoDigitos(string? texto)
    {
        if (texto is null)
            return null;
        var digitos = new string(texto.Where(char.IsAsciiDigit).ToArray());
        return digitos.Length > 0 ? digitos : null;
    }

    // Minúsculas sem acentos e sem espaços nas pontas: “Crédito”/“CRÉDITO” → “credito”.
    private static string Simples(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return "";
        // FormD splits accented letters into a base letter plus a combining mark; dropping the
        // marks turns "é" into "e".
        var formD = texto.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        foreach (var c in formD)
        {
            var categoria = CharUnicodeInfo.GetUnicodeCategory(c);
            if (categoria != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString();
    }

    // Documento JSON, ou null no texto vazio; o BOM e os espaços do começo são ignorados.
    private static JsonDocument? Documento(string? texto)
    {
        // A BOM or leading whitespace from the terminal would otherwise make the parse fail.
        return string.IsNullOrWhiteSpace(texto)
            ? null
            : JsonDocument.Parse(texto!.TrimStart('\uFEFF', ' ', '\r', '\n', '\t'), Opcoes);
    }

    // O envelope a partir do objeto que vem dentro de “resultado”: os pares de “tef” (objeto inline
    // ou string JSON), com os nomes sem diferença de caixa.
    private static EnvelopeElgin Extrair(JsonElement resultado)
    {
        // Keys are case-insensitive, so "ValorTotal" and "valortotal" are the same field; when
        // both come, the later one wins.
        var tef = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (Propriedade(resultado, "tef", out var tefEl))
        {
            if (tefEl.ValueKind == JsonValueKind.String)
            {
                using var interno = Documento(tefEl.GetString());
                if (interno?.RootElement.ValueKind == JsonValueKind.Object)
                    Copiar(interno.RootElement, tef);
            }
            else if (tefEl.ValueKind == JsonValueKind.Object)
            {
                Copiar(tefEl, tef);
            }
        }
        return new EnvelopeElgin
        {
            Header = Texto(resultado, "header"),
            Id = Texto(resultado, "id"),
            Mensagem = Texto(resultado, "mensagem"),
            Tef = tef,
        };
    }

    private static void Copiar(JsonElement objeto, Dictionary<string, string> destino)
    {
        foreach (var prop in objeto.EnumerateObject())
        {
            var valor = Valor(prop.Value);
            // Null, arrays and nested objects are left out, so Campo sees them as missing.
            if (valor is not null)
                destino[prop.Name] = valor;
        }
    }

    private static string? Texto(JsonElement objeto, string nome) =>
        Propriedade(objeto, nome, out var v) ? Valor(v) : null;

    // Texto como está; número e booleano como o JSON cru; o resto: null.
    private static string? Valor(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
        _ => null,
    };

    /// <summary>
    /// A linear, case-insensitive scan; when a name repeats under different casing, the first one
    /// wins.
    /// </summary>
    private static bool Propriedade(JsonElement objeto, string nome, out JsonElement valor)
    {
        foreach (var prop in objeto.EnumerateObject())
            if (string.Equals(prop.Name, nome, StringComparison.OrdinalIgnoreCase))
            {
                valor = prop.Value;
                return true;
            }
        valor = default;
        return false;
    }
}
