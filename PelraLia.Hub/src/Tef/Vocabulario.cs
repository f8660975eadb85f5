/*
 * Maps the TEF enums to and from the fixed wire strings used in JSON, and defines the two records
 * exchanged with routes, storage and the agent. Vocabulario holds the lookup dictionaries, and its
 * reverse lookups scan those dictionaries, so unknown text throws instead of defaulting.
 * CodigoEMensagem and RegistroTef each convert to and from JsonObject. Their DeJson methods copy
 * values as read, so enforcing limits is a separate step done by Saneado. TextoLimitado is shared
 * by both to shorten long text without splitting a surrogate pair.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PelraLia.Hub.Comum;

namespace PelraLia.Hub.Tef;

public static class Vocabulario
{
  public const string ProvedorElgin = "ELGIN_TEF_WEB";

  public static string Texto(EstadoDaTentativa e) => Estados[e];
  /// <summary>
  /// Single scans every pair and throws InvalidOperationException when no state has this text, for
  /// example "created" in lowercase. Texto(e) throws KeyNotFoundException for a state missing from
  /// the dictionary.
  /// </summary>
  public static EstadoDaTentativa Estado(string texto) => Estados.Single(p => p.Value == texto).Key;
  /// <summary>
  /// Lists only the thirteen states that have a wire text in Estados.
  /// </summary>
  public static IReadOnlyCollection<EstadoDaTentativa> TodosOsEstados => Estados.Keys;

  public static string Texto(FormaTef f) => Formas[f];
  public static FormaTef Forma(string texto) => Formas.Single(p => p.Value == texto).Key;

  public static string Texto(FinanciamentoTef f) => Financiamentos[f];
  public static FinanciamentoTef Financiamento(string texto) => Financiamentos.Single(p => p.Value == texto).Key;

  /// <summary>
  /// There is no reverse lookup for outcomes, so DesfechoTef is only ever written here, never
  /// parsed.
  /// </summary>
  public static string Texto(DesfechoTef d) => Desfechos[d];

  /// <summary>
  /// Every value other than Venda is written as "CANCELLATION". The reverse Tipo accepts only the
  /// two exact strings and throws ArgumentException on anything else, including null.
  /// </summary>
  public static string Texto(TipoDeOperacaoTef t) => t == TipoDeOperacaoTef.Venda ? "SALE" : "CANCELLATION";
  public static TipoDeOperacaoTef Tipo(string texto) => texto switch
  {
    "SALE" => TipoDeOperacaoTef.Venda,
    "CANCELLATION" => TipoDeOperacaoTef.Cancelamento,
    _ => throw new ArgumentException("tipo de operacao TEF desconhecido: " + texto),
  };

  /// <summary>
  /// Every value other than Adotar is written as "GIVE_UP".
  /// </summary>
  public static string Texto(DecisaoDoGerente d) => d == DecisaoDoGerente.Adotar ? "ADOPT" : "GIVE_UP";

  // O desfecho confirmado pelo agente vira estado da tentativa ligado a linha propria.
  public static EstadoDaTentativa EstadoPorDesfecho(DesfechoTef d) => d switch
  {
    DesfechoTef.Aprovada => EstadoDaTentativa.Confirmed,
    DesfechoTef.Negada => EstadoDaTentativa.Denied,
    DesfechoTef.Cancelada => EstadoDaTentativa.Cancelled,
    DesfechoTef.FalhaSemEfeito => EstadoDaTentativa.FailedNoEffect,
    _ => EstadoDaTentativa.Unknown,
  };

  private static readonly Dictionary<EstadoDaTentativa, string> Estados = new()
  {
    [EstadoDaTentativa.Created] = "CREATED",
    [EstadoDaTentativa.Refused] = "REFUSED",
    [EstadoDaTentativa.Started] = "STARTED",
    [EstadoDaTentativa.AwaitingCustomer] = "AWAITING_CUSTOMER",
    [EstadoDaTentativa.AuthorizedPendingCommit] = "AUTHORIZED_PENDING_COMMIT",
    [EstadoDaTentativa.Confirming] = "CONFIRMING",
    [EstadoDaTentativa.Confirmed] = "CONFIRMED",
    [EstadoDaTentativa.Denied] = "DENIED",
    [EstadoDaTentativa.Cancelled] = "CANCELLED",
    [EstadoDaTentativa.FailedNoEffect] = "FAILED_NO_EFFECT",
    [EstadoDaTentativa.Unknown] = "UNKNOWN",
    [EstadoDaTentativa.Reversed] = "REVERSED",
    [EstadoDaTentativa.Abandoned] = "ABANDONED",
  };

  private static readonly Dictionary<FormaTef, string> Formas = new()
  {
    [FormaTef.Debito] = "DEBIT",
    [FormaTef.Credito] = "CREDIT",
    [FormaTef.CreditoParcelado] = "CREDIT_INSTALLMENTS",
  };

  private static readonly Dictionary<FinanciamentoTef, string> Financiamentos = new()
  {
    [FinanciamentoTef.Loja] = "MERCHANT",
    [FinanciamentoTef.Emissor] = "ISSUER",
  };

  private static readonly Dictionary<DesfechoTef, string> Desfechos = new()
  {
    [DesfechoTef.Aprovada] = "APPROVED",
    [DesfechoTef.Negada] = "DENIED",
    [DesfechoTef.Cancelada] = "CANCELLED",
    [DesfechoTef.FalhaSemEfeito] = "FAILED_NO_EFFECT",
    [DesfechoTef.Desconhecida] = "UNKNOWN",
  };

  // codigos curtos para falha e desistencia das rotas TEF e do agente.
  public static class Falha
  {
    /// <summary>
    /// Each of these codes matches the Codigo pattern below, so CodigoEMensagem.Saneado keeps them
    /// instead of replacing them with "unknown".
    /// </summary>
    public const string HubDesistiu = "hub_gave_up";
    public const string RelogioForaDoLimite = "clock_skew";
    public const string AgenteNaoRecebeu = "device_order_not_found";
    public const string AgenteSemResposta = "agent_unreachable";
    public const string SemDesfechoNaRecuperacao = "unresolved_after_recovery";
    public const string EstadoForaDoProvedor = "provider_state_unsupported";
  }

  /// <summary>
  /// Accepts 2 to 60 characters: a lowercase letter, then lowercase letters, digits or underscores.
  /// \z rejects a trailing newline that $ would let through. "x" and "Clock_skew" both fail.
  /// </summary>
  public static readonly Regex Codigo = new(@"^[a-z][a-z0-9_]{1,59}\z", RegexOptions.CultureInvariant);
}

// Codigo curto mais mensagem, formato das falhas das rotas e do agente.
public sealed record CodigoEMensagem(string Codigo, string Mensagem)
{
  /// <summary>
  /// A null or nonconforming code becomes "unknown". A blank message falls back to the code, and
  /// any other message is trimmed, then cut to 500. For example, (null, "  ") gives ("unknown",
  /// "unknown").
  /// </summary>
  public static CodigoEMensagem Saneado(string? codigo, string? mensagem)
  {
    var c = codigo is not null && Vocabulario.Codigo.IsMatch(codigo) ? codigo : "unknown";
    var m = string.IsNullOrWhiteSpace(mensagem) ? c : mensagem.Trim();
    return new CodigoEMensagem(c, TextoLimitado.Cortar(m, 500));
  }

  public JsonObject ParaJson() => new() { ["code"] = Codigo, ["message"] = Mensagem };

  /// <summary>
  /// A node that is not an object yields null. A missing key casts to a null Codigo or Mensagem
  /// despite the non-nullable types. A non-string value makes the cast throw.
  /// </summary>
  public static CodigoEMensagem? DeJson(JsonNode? no) => no is JsonObject o
    ? new CodigoEMensagem((string?)o["code"]!, (string?)o["message"]!) : null;
}

// Dados da transacao que o Hub guarda e devolve para a Elgin. Tudo saneado: faixa e
// senha nao chegam aqui. Os campos sao opcionais porque o provedor os informa aos
// poucos conforme a etapa da transacao.
public sealed record RegistroTef
{
  public required TipoDeOperacaoTef Tipo { get; init; }
  public string Provedor { get; init; } = Vocabulario.ProvedorElgin;
  public string? Nsu { get; init; }
  public string? CodigoDeControle { get; init; }
  public string? CodigoDeAutorizacao { get; init; }
  public string? NomeDaBandeira { get; init; }
  public string? CnpjDaCredenciadora { get; init; }  // so algarismos, quatorze
  public FormaTef? Forma { get; init; }
  public int? Parcelas { get; init; }  // de 1 a 99, conta a vista como uma
  public FinanciamentoTef? Financiamento { get; init; }
  public decimal? Valor { get; init; }
  public string? DataHoraDoProvedor { get; init; }  // ISO local sem timezone, aos segundos
  public string? UltimosDigitos { get; init; }  // so os quatro finais; a tarja nunca chega ao Hub
  public string? MensagemDoProvedor { get; init; }
  public string? ViaDoCliente { get; init; }
  public string? ViaDaLoja { get; init; }

  // Enforca os limites do contrato; devolve o registro pronto para gravar e enviar.
  public RegistroTef Saneado()
  {
    // The with-copy leaves Tipo, Provedor, Forma and Financiamento as they are. Any field outside
    // its limit becomes null instead of failing the record, so Parcelas 0 is dropped and Parcelas
    // 12 is kept. Valor must be non-negative, unchanged by Money.Round at Money.MoneyScale, and
    // below 10^13.
    var limpo = this with
    {
      Nsu = Linha(Nsu, 40),
      CodigoDeControle = Linha(CodigoDeControle, 60),
      CodigoDeAutorizacao = Linha(CodigoDeAutorizacao, 40),
      NomeDaBandeira = Linha(NomeDaBandeira, 60),
      CnpjDaCredenciadora = CnpjDaCredenciadora is { } c && Cnpj.IsMatch(c) ? c : null,
      Parcelas = Parcelas is >= 1 and <= 99 ? Parcelas : null,
      Valor = Valor is { } v && v >= 0m && Money.Round(v, Money.MoneyScale) == v && v < 10_000_000_000_000m ? v : null,
      DataHoraDoProvedor = DataHoraDoProvedor is { } s && DataHoraLocal.IsMatch(s) ? s : null,
      UltimosDigitos = UltimosDigitos is { } u && QuatroDigitos.IsMatch(u) ? u : null,
      MensagemDoProvedor = Texto(MensagemDoProvedor, 500),
      ViaDoCliente = Texto(ViaDoCliente, 8000),
      ViaDaLoja = Texto(ViaDaLoja, 8000),
    };
    return limpo;
  }

  /// <summary>
  /// Null fields are still written as keys with JSON null. The amount goes out as text through
  /// Dinheiro.Texto, while installments go out as a number.
  /// </summary>
  public JsonObject ParaJson() => new()
  {
    ["kind"] = Vocabulario.Texto(Tipo),
    ["provider"] = Provedor,
    ["nsu"] = Nsu,
    ["controlCode"] = CodigoDeControle,
    ["authorizationCode"] = CodigoDeAutorizacao,
    ["brandName"] = NomeDaBandeira,
    ["acquirerCnpj"] = CnpjDaCredenciadora,
    ["form"] = Forma is { } f ? Vocabulario.Texto(f) : null,
    ["installments"] = Parcelas,
    ["financing"] = Financiamento is { } fin ? Vocabulario.Texto(fin) : null,
    ["amount"] = Valor is { } v ? Dinheiro.Texto(v) : null,
    ["providerLocalDateTime"] = DataHoraDoProvedor,
    ["cardLast4"] = UltimosDigitos,
    ["providerMessage"] = MensagemDoProvedor,
    ["customerReceipt"] = ViaDoCliente,
    ["merchantReceipt"] = ViaDaLoja,
  };

  /// <summary>
  /// A missing or unknown "kind" throws ArgumentException. An unknown "form" or "financing" throws
  /// from Single. Nothing is trimmed or checked here, so call Saneado before trusting the limits.
  /// </summary>
  public static RegistroTef DeJson(JsonObject o) => new()
  {
    Tipo = Vocabulario.Tipo((string)o["kind"]!),
    Provedor = (string?)o["provider"] ?? Vocabulario.ProvedorElgin,
    Nsu = (string?)o["nsu"],
    CodigoDeControle = (string?)o["controlCode"],
    CodigoDeAutorizacao = (string?)o["authorizationCode"],
    NomeDaBandeira = (string?)o["brandName"],
    CnpjDaCredenciadora = (string?)o["acquirerCnpj"],
    Forma = (string?)o["form"] is { } f ? Vocabulario.Forma(f) : null,
    Parcelas = (int?)o["installments"],
    Financiamento = (string?)o["financing"] is { } fin ? Vocabulario.Financiamento(fin) : null,
    Valor = (string?)o["amount"] is { } v ? Dinheiro.Ler(v) : null,
    DataHoraDoProvedor = (string?)o["providerLocalDateTime"],
    UltimosDigitos = (string?)o["cardLast4"],
    MensagemDoProvedor = (string?)o["providerMessage"],
    ViaDoCliente = (string?)o["customerReceipt"],
    ViaDaLoja = (string?)o["merchantReceipt"],
  };

  /// <summary>
  /// Sets only Tipo; Provedor keeps its default and every other field stays null.
  /// </summary>
  public static RegistroTef Vazio(TipoDeOperacaoTef tipo) => new() { Tipo = tipo };

  /// <summary>
  /// Unlike Linha, this does not trim, so a value with leading or trailing whitespace is rejected.
  /// </summary>
  internal static bool LinhaValida(string valor, int maximo) =>
      valor.Length <= maximo && UmaLinha.IsMatch(valor);

  internal static bool DataHoraLocalValida(string valor) => DataHoraLocal.IsMatch(valor);

  /// <summary>
  /// Trims first. Empty after trimming, too long, or containing CR or LF gives null; the value is
  /// never shortened.
  /// </summary>
  private static string? Linha(string? valor, int maximo) =>
      valor?.Trim() is { Length: > 0 } v && v.Length <= maximo && UmaLinha.IsMatch(v) ? v : null;

  /// <summary>
  /// Whitespace-only text gives null. Other text is neither trimmed nor checked for line breaks,
  /// only cut to the maximum.
  /// </summary>
  private static string? Texto(string? valor, int maximo) =>
      string.IsNullOrWhiteSpace(valor) ? null : TextoLimitado.Cortar(valor, maximo);

  // Sem CR nem LF: vai para log de uma linha e para o corpo estrito da API.
  private static readonly Regex UmaLinha = new(@"^[^\s](?:[^\r\n]*[^\s])?\z", RegexOptions.CultureInvariant);
  private static readonly Regex QuatroDigitos = new(@"^[0-9]{4}\z", RegexOptions.CultureInvariant);
  private static readonly Regex Cnpj = new(@"^[0-9]{14}\z", RegexOptions.CultureInvariant);
  /// <summary>
  /// Requires YYYY-MM-DDTHH:MM:SS with no offset or fraction. Each field is range-checked
  /// separately, so day 31 passes in any month.
  /// </summary>
  private static readonly Regex DataHoraLocal = new(
      @"^[0-9]{4}-(?:0[1-9]|1[0-2])-(?:0[1-9]|[12][0-9]|3[01])T(?:[01][0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9]\z",
      RegexOptions.CultureInvariant);
}

// Corta um texto no maximo dado sem separar um par de substitutos (surrogate pair):
// o caractere que inicia o par desce junto, como no corpo estrito da API.
internal static class TextoLimitado
{
  public static string Cortar(string texto, int maximo)
  {
    if (texto.Length <= maximo)
    {
      return texto;
    }

    // If the last kept character would be a high surrogate, cutting one earlier keeps the pair
    // whole. With maximo 500 and texto[499] a high surrogate, 499 characters are returned. maximo
    // must be at least 1 here, since 0 indexes position -1 and throws.
    var inicio = char.IsHighSurrogate(texto[maximo - 1]) ? maximo - 1 : maximo;
    return texto[..inicio];
  }
}
