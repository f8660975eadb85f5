using PelraLia.Hub.Sincronizacao;
using PelraLia.Hub.Tef;

namespace PelraLia.Hub.Pareamento;

/// <summary>
/// Um registro da sondagem leitora dos hubs anteriores. Carrega apenas o que a operação
/// expõe.
/// </summary>
/// <remarks>
/// Os campos opcionais ficam <see langword="null"/> quando não puderam ser lidos, para que
/// "não li" nunca se confunda com um valor padrão.
/// </remarks>
public sealed record RegistroDoHubAnterior
{
    /// <summary>Identificador estável do fluxo.</summary>
    public required string OperationId { get; init; }

    /// <summary>Tipo da operação TEF.</summary>
    public required TipoDeOperacaoTef Tipo { get; init; }

    /// <summary>Identificador da unidade de negócio.</summary>
    public required string PagamentoId { get; init; }

    /// <summary>Valor da operação. <c>null</c> quando não lido.</summary>
    public decimal? Valor { get; init; }

    /// <summary>Estado da tentativa.</summary>
    public required EstadoDaTentativa Estado { get; init; }

    /// <summary>O comando TEF da unidade. <c>null</c> quando não lido.</summary>
    public string? Comando { get; init; }

    /// <summary>Ciclo de vida do comando. <c>null</c> quando não lido.</summary>
    public EstadoDoComando? EstadoDoComando { get; init; }

    /// <summary>NSU do pagamento, quando informado.</summary>
    public string? Nsu { get; init; }

    /// <summary>Código de autorização, quando informado.</summary>
    public string? Autorizacao { get; init; }

    /// <summary>Instante da criação do registro.</summary>
    public required DateTimeOffset CriadaEm { get; init; }

    /// <summary>Pasta de origem do registro — o rastro para inspecionar o que sobrou.</summary>
    public required string Pasta { get; init; }
}

/// <summary>
/// O que a sondagem leitora levantou dos hubs anteriores: a cadeia de antecessores
/// e os registros encontrados.
/// </summary>
/// <param name="HubId">O Hub deste ciclo.</param>
/// <param name="Antecessores">A cadeia de hubs anteriores.</param>
/// <param name="Registros">O que a leitora decodificou.</param>
public sealed record LevantamentoDoHubAnterior(
    string HubId,
    IReadOnlyList<HubAnterior> Antecessores,
    IReadOnlyList<RegistroDoHubAnterior> Registros);
