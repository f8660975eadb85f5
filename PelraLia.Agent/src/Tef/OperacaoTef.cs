namespace PelraLia.Agent.Tef;

/// <summary>
/// Uma operação de TEF no journal do agente (<c>agente.db</c>), chaveada pelo
/// <c>DeviceOperationId</c>: o pedido, o estado neste computador e o desfecho quando houver.
/// </summary>
public sealed record OperacaoTef
{
    public required string OperationId { get; init; }
    public required string DeviceOperationId { get; init; }
    public required string Provedor { get; init; }
    public required TipoDeOperacaoTef Tipo { get; init; }
    public required ParametrosDaOperacaoTef Parametros { get; init; }
    /// <summary>O <c>payloadHash</c> da ordem que criou a operação.</summary>
    public required string HashDoPedido { get; init; }
    public required EstadoDaOperacaoTef Estado { get; init; }
    public DesfechoTef? Desfecho { get; init; }
    public ResultadoTef? Resultado { get; init; }
    public string? IdDaInteracao { get; init; }
    public string? CodigoDaFalha { get; init; }
    public string? Detalhe { get; init; }
    public required DateTimeOffset CriadaEm { get; init; }
    public DateTimeOffset? IniciadaEm { get; init; }
    public DateTimeOffset? ConcluidaEm { get; init; }
    public DateTimeOffset? RecebidaPeloHubEm { get; init; }
    public required DateTimeOffset AtualizadaEm { get; init; }

    /// <summary>
    /// Registrada or EmAndamento, the same two states that JournalTecnico.SemDesfecho selects.
    /// </summary>
    public bool SemDesfecho => Estado is EstadoDaOperacaoTef.Registrada or EstadoDaOperacaoTef.EmAndamento;
}

/// <summary>
/// O que a ordem pediu ao TEF, guardado em JSON na coluna <c>parametros</c>: a forma, as parcelas
/// e o financiamento na venda; o NSU e a data e hora da venda original no cancelamento.
/// </summary>
public sealed record ParametrosDaOperacaoTef
{
    public required decimal Valor { get; init; }
    public FormaDoTef? Forma { get; init; }
    public int? Parcelas { get; init; }
    public FinanciamentoTef? Financiamento { get; init; }
    public string? NsuOriginal { get; init; }
    /// <summary>A data e hora local do provedor na venda original, sem fuso.</summary>
    public DateTime? DataHoraOriginal { get; init; }
}
