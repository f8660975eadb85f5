using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using PelraLia.Hub.Comum;

namespace PelraLia.Agent.Tef;

/// <summary>O envelope de resultado do canal agente TEF ↔ Vital Hub: a visão do aprovador numa
/// operação por <c>deviceOperationId</c>.</summary>
/// <param name="OperationId">A operação que pediu.</param>
/// <param name="DeviceOperationId">O UUIDv7 da rodada do dispositivo.</param>
/// <param name="PayloadHash">SHA-256 do texto canônico (RFC 8785) de <c>order</c>.</param>
/// <param name="State">O estado desta rodada.</param>
/// <param name="Transaction">O comprovante; só com <paramref name="State"/> de confirmado,
/// negado ou cancelado.</param>
/// <param name="Failure">Por que a operação não chegou ao desfecho do cliente; só com
/// <paramref name="State"/> de falha sem efeito ou de desconhecido.</param>
/// <param name="PreparedAt">Quando o agente recebeu <c>order</c>.</param>
/// <param name="FinishedAt">Quando o agente determinou o desfecho; <c>null</c> se <paramref name="State"/> não é final.</param>
/// <param name="HubAcknowledgedAt">Quando o Hub confirmou o recebimento.</param>
public sealed record DeviceOperationView(
    string OperationId,
    string DeviceOperationId,
    string PayloadHash,
    DeviceOperationState State,
    TefTransactionRecord? Transaction,
    TefFailure? Failure,
    DateTimeOffset PreparedAt,
    DateTimeOffset? FinishedAt,
    DateTimeOffset? HubAcknowledgedAt);

/// <summary>O resultado do <c>POST /api/tef/device-result/ack</c>: o Vital Hub confirma que
/// recebeu o resultado d<paramref name="DeviceOperationId"/>.</summary>
public sealed record DeviceResultAck(
    string DeviceOperationId,
    DeviceOperationState State,
    DateTimeOffset AcknowledgedAt);

/// <summary>A conferência da ordem do Vital Hub, as regras que a mecânica do pipe não alcança e o
/// mapeamento da venda do contrato no desfecho do TEF.</summary>
public static partial class CanalHubAgente
{
    /// <summary>A versão do protocolo deste agente — a única que os dois lados falam por
    /// enquanto.</summary>
    public const int Protocolo = 1;

    /// <summary>A versão mínima do protocolo que este agente aceita.</summary>
    public const int ProtocoloMinimo = 1;

    /// <summary>
    /// Lowercase only, with the version nibble fixed at 7 and the variant nibble at 8, 9, a or b;
    /// an uppercase or UUIDv4 identifier is rejected.
    /// </summary>
    [GeneratedRegex(@"\A[0-9a-f]{8}-[0-9a-f]{4}-7[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}\z")]
    private static partial Regex UuidV7();

    [GeneratedRegex(@"\A[0-9a-f]{64}\z")]
    private static partial Regex Hash();

    /// <summary>
    /// Up to thirteen integer digits, a dot and exactly two decimals, with no leading zero and no
    /// "0.00": "12.50" and "0.01" pass, "012.50", "12.5" and "0.00" fail.
    /// </summary>
    [GeneratedRegex(@"\A(?!0\.00\z)(?:0|[1-9][0-9]{0,12})\.[0-9]{2}\z")]
    private static partial Regex DinheiroPositivo();

    /// <summary>
    /// The shape is checked here and the calendar by TryParseExact below, so "2026-02-31T10:00:00"
    /// passes this pattern but still fails the parse.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]{4}-(?:0[1-9]|1[0-2])-(?:0[1-9]|[12][0-9]|3[01])T(?:[01][0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9]\z")]
    private static partial Regex DataHoraLocal();

    /// <summary>
    /// A single line with no leading or trailing whitespace; a lone non-space character also
    /// matches, while an empty string does not.
    /// </summary>
    [GeneratedRegex(@"\A[^\s](?:[^\r\n]*[^\s])?\z")]
    private static partial Regex UmaLinha();

    /// <summary>
    /// Confere a ordem e a traduz no contrato interno da venda; com algo errado, nem começa.
    /// O <c>payloadHash</c> da ordem é o do texto canônico (RFC 8785) de <c>order</c> —
    /// <see cref="TextoCanonico.Hash"/> sobre <see cref="Json"/> a partir dos tipos da ordem: a
    /// ordem chegou decodificada, e recodificada com os tipos
    /// que gerou obedece bytes a bytes o formato canônico. <paramref name="provedorDoAgente"/> é o
    /// provedor deste agente — a ordem de outro provedor não entra aqui.
    /// </summary>
    /// <exception cref="RecusaDoTef">A ordem está fora do contrato, de outro protocolo ou de
    /// outro provedor — a carta diz o que olhar e o que fazer.</exception>
    public static (TipoDeOperacaoTef Tipo, ParametrosDaOperacaoTef Parametros) Conferir(
        DeviceTefOrder ordem, string provedorDoAgente)
    {
        // Only version Protocolo is accepted. Versions from Protocolo up to 1000 get their own
        // refusal, so the hub can tell an unsupported protocol from a malformed one; zero,
        // negatives and values over 1000 are invalid.
        if (ordem.ProtocolVersion is < Protocolo or > Protocolo)
        {
            if (ordem.ProtocolVersion is >= Protocolo and <= 1000)
                throw RecusaDoTef.ProtocoloNaoSuportado(ordem.ProtocolVersion);

            throw RecusaDoTef.Invalida("protocolVersion: de 1 a 1000");
        }

        // Errors are collected rather than thrown at the first one, so the refusal lists every
        // field to fix, joined with "; ".
        var erros = new List<string>();
        if (ordem.OperationId is null || !UuidV7().IsMatch(ordem.OperationId))
            erros.Add("operationId: UUIDv7 em minúsculas");

        if (ordem.DeviceOperationId is null || !UuidV7().IsMatch(ordem.DeviceOperationId))
            erros.Add("deviceOperationId: UUIDv7 em minúsculas");

        if (ordem.PayloadHash is null || !Hash().IsMatch(ordem.PayloadHash))
            erros.Add("payloadHash: SHA-256 em hexadecimal minúsculo");

        // A missing order ends the check here, because every later rule and the hash read its
        // fields; the errors gathered so far still go into the message.
        var corpo = ordem.Order;
        if (corpo is null)
        {
            // Sem o order, não há o que conferir depois: o hash é o do corpo.
            throw RecusaDoTef.Invalida(string.Join("; ",
                erros.Append("order: obrigatório")));
        }

        // An ordinal comparison, so a provider that differs only in letter case is refused.
        if (corpo.Provider != provedorDoAgente)
            erros.Add("order.provider: este agente executa " + provedorDoAgente);

        if (corpo.Amount is null || !DinheiroPositivo().IsMatch(corpo.Amount))
            erros.Add("order.amount: maior que zero, com ponto e duas casas, como 12.50");

        var tipo = TipoDeOperacaoTef.Venda;
        FormaDoTef? forma = null;
        FinanciamentoTef? financiamento = null;
        DateTime? originalEm = null;

        switch (corpo.Function)
        {
            case "SALE":
                tipo = TipoDeOperacaoTef.Venda;
                forma = corpo.Form switch
                {
                    "DEBIT" => FormaDoTef.Debito,
                    "CREDIT" => FormaDoTef.Credito,
                    "CREDIT_INSTALLMENTS" => FormaDoTef.CreditoParcelado,
                    _ => null
                };

                if (forma is null)
                    erros.Add("order.form: DEBIT, CREDIT ou CREDIT_INSTALLMENTS na venda");

                if (corpo.Original is not null)
                    erros.Add("order.original: só no cancelamento");

                // No débito e no crédito à vista as parcelas e o financiamento andam nulos. No
                // parcelado as parcelas vão de 2 a 99, e a Elgin pede o financiamento.
                if (forma is FormaDoTef.Debito or FormaDoTef.Credito
                    && (corpo.Installments is not null || corpo.Financing is not null))
                    erros.Add("order.installments/financing: null no débito e no crédito à vista");

                if (forma == FormaDoTef.CreditoParcelado)
                {
                    // A null installment count fails the pattern as well, so a null is rejected
                    // just like 1 or 100.
                    if (corpo.Installments is not (>= 2 and <= 99))
                        erros.Add("order.installments: de 2 a 99 no parcelado");

                    financiamento = corpo.Financing switch
                    {
                        "MERCHANT" => FinanciamentoTef.Loja,
                        "ISSUER" => FinanciamentoTef.Emissor,
                        _ => null
                    };

                    if (financiamento is null)
                        erros.Add("order.financing: MERCHANT ou ISSUER no parcelado (a Elgin exige)");
                }

                break;

            case "CANCELLATION":
                tipo = TipoDeOperacaoTef.Cancelamento;
                if (corpo.Form is not null || corpo.Installments is not null || corpo.Financing is not null)
                    erros.Add("order.form/installments/financing: null no cancelamento");

                // O cancelamento pede o NSU e a data e hora da venda original.
                if (corpo.Original is null)
                    erros.Add("order.original: o NSU e a data e hora da venda, no cancelamento");
                else
                {
                    // The length is checked before the regex; a 41-character single-line NSU is
                    // still refused.
                    if (corpo.Original.Nsu is null || corpo.Original.Nsu.Length > 40
                        || !UmaLinha().IsMatch(corpo.Original.Nsu))
                        erros.Add("order.original.nsu: uma linha, até 40 caracteres");

                    if (corpo.Original.ProviderLocalDateTime is null
                        || !DataHoraLocal().IsMatch(corpo.Original.ProviderLocalDateTime)
                        || !DateTime.TryParseExact(corpo.Original.ProviderLocalDateTime,
                            "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var quando))
                        erros.Add("order.original.providerLocalDateTime: data e hora locais, como 2026-10-29T14:03:07");
                    else originalEm = quando;
                }

                break;

            default:
                erros.Add("order.function: SALE ou CANCELLATION");
                break;
        }

        // The hash is computed only when everything else passed, because serializing a half-valid
        // order would just add a misleading hash error. It is computed by re-serializing the
        // decoded order with Json, so the result depends on those options and on the shape of the
        // order types matching the canonical text.
        if (erros.Count == 0 && TextoCanonico.Hash(JsonSerializer.SerializeToNode(corpo, Json)!) != ordem.PayloadHash)
            erros.Add("payloadHash: não confere com order — o hash é do texto canônico (RFC 8785) de order");

        if (erros.Count > 0)
            throw RecusaDoTef.Invalida(string.Join("; ", erros));

        // Amount was already matched by DinheiroPositivo, so the invariant parse cannot fail and
        // always gives a value greater than zero with two decimals.
        var parametros = new ParametrosDaOperacaoTef
        {
            Valor = decimal.Parse(corpo.Amount!, CultureInfo.InvariantCulture),
            Forma = forma,
            Parcelas = forma == FormaDoTef.CreditoParcelado ? corpo.Installments : null,
            Financiamento = financiamento,
            NsuOriginal = corpo.Original?.Nsu,
            DataHoraOriginal = originalEm
        };

        return (tipo, parametros);
    }

    /// <summary>
    /// O estado da rodada que a operação segue.
    /// </summary>
    public static DeviceOperationState Estado(OperacaoTef op) => op.Estado switch
    {
        EstadoDaOperacaoTef.Registrada => DeviceOperationState.Prepared,
        EstadoDaOperacaoTef.EmAndamento => DeviceOperationState.AwaitingCustomer,
        _ => op.Desfecho switch
        {
            DesfechoTef.Aprovada => DeviceOperationState.Confirmed,
            DesfechoTef.Negada => DeviceOperationState.Denied,
            DesfechoTef.CanceladaNoTef => DeviceOperationState.Cancelled,
            DesfechoTef.SemEfeito => DeviceOperationState.FailedNoEffect,
            // Encerrada sem o desfecho escrito: desconhecido, nunca sem efeito.
            _ => DeviceOperationState.Unknown
        }
    };

    /// <summary>
    /// A visão da operação para o Vital Hub: o comprovante só com desfecho de cliente, e a falha
    /// só com falha sem efeito ou desfecho desconhecido.
    /// </summary>
    public static DeviceOperationView Ver(OperacaoTef op)
    {
        // The state decides which optional part goes out: the receipt for confirmed, denied or
        // cancelled, and the failure for failed-no-effect or unknown. In the prepared and awaiting
        // states, both stay null.
        var estado = Estado(op);
        var decidida = estado is DeviceOperationState.Confirmed or DeviceOperationState.Denied or DeviceOperationState.Cancelled;
        var semEfeitoOuDesconhecido = estado is DeviceOperationState.FailedNoEffect or DeviceOperationState.Unknown;

        // When a decided operation has no stored result, it gets a receipt built only from its
        // type and provider, so a decided state never goes out without a transaction.
        return new DeviceOperationView(
            op.OperationId,
            op.DeviceOperationId,
            op.HashDoPedido,
            estado,
            decidida ? Registro(op.Resultado ?? new ResultadoTef { Tipo = op.Tipo, Provedor = op.Provedor }) : null,
            semEfeitoOuDesconhecido
                ? new TefFailure(op.CodigoDaFalha ?? "unknown_failure", Limite(op.Detalhe ?? "sem detalhe", 500))
                : null,
            op.CriadaEm,
            decidida || semEfeitoOuDesconhecido ? op.ConcluidaEm ?? op.AtualizadaEm : null,
            op.RecebidaPeloHubEm);
    }

    /// <summary>O <c>transaction</c> do resultado, no vocabulário do contrato.</summary>
    public static TefTransactionRecord Registro(ResultadoTef r) => new(
        r.Tipo == TipoDeOperacaoTef.Venda ? "SALE" : "CANCELLATION",
        r.Provedor,
        r.Nsu,
        r.CodigoDeControle,
        r.CodigoDeAutorizacao,
        r.NomeDaBandeira,
        r.CnpjDaCredenciadora,
        r.Forma switch
        {
            FormaDoTef.Debito => "DEBIT",
            FormaDoTef.Credito => "CREDIT",
            FormaDoTef.CreditoParcelado => "CREDIT_INSTALLMENTS",
            _ => null
        },
        r.Parcelas,
        r.Financiamento switch
        {
            FinanciamentoTef.Loja => "MERCHANT",
            FinanciamentoTef.Emissor => "ISSUER",
            _ => null
        },
        r.Valor?.ToString("0.00", CultureInfo.InvariantCulture),
        r.DataHora?.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
        r.UltimosDigitos,
        r.MensagemDoProvedor,
        r.ViaDoCliente,
        r.ViaDaLoja);

    /// <summary>
    /// Web defaults give camelCase property names, and enums are written as SNAKE_CASE_UPPER. The
    /// payload hash in Conferir depends on these options, so changing them changes every computed
    /// hash.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // Os opcionais vão explícitos como null, pelo contrato.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseUpper) }
    };

    /// <summary>
    /// Cuts at a UTF-16 code unit, so the limit counts chars, not bytes or graphemes.
    /// </summary>
    private static string Limite(string texto, int maximo) => texto.Length <= maximo ? texto : texto[..maximo];
}
