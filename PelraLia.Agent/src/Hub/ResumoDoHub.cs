using PelraLia.Agent.Tef;
using PelraLia.Hub;
using PelraLia.Hub.ApiLocal;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Pareamento;
using PelraLia.Hub.Reconciliacao;
using PelraLia.Hub.Tef;

namespace PelraLia.Agent.Hub;

/// <summary>O que o Conector diz na tela sobre o Hub: o estado, a identidade
/// do pareado, o motivo quando indisponível, as causas do TEF, as pendências,
/// a última reconciliação e se ainda se pode parear.</summary>
public sealed record ResumoDoHub(
    EstadoDoHubLocal Estado,
    IdentidadeDoHub? Identidade,
    string? Motivo,
    IReadOnlyList<MotivoDeTefIndisponivel> MotivosDoTef,
    PendenciasDoHub Pendencias,
    RelatorioDaReconciliacao? UltimaPartida,
    bool PodeParear)
{
    /// <summary>As tentativas que pedem conferência humana.</summary>
    public IReadOnlyList<TentativaTef> AConferir { get; init; } = [];

    /// <summary>Os registros da versão anterior do Hub que este Conector
    /// ainda mostra.</summary>
    public IReadOnlyList<RegistroDoHubAnteriorNoConector> DoHubAnterior { get; init; } = [];

    /// <summary>Os caminhos dos registros anteriores que não se puderam ler.</summary>
    public IReadOnlyList<string> AnterioresIlegiveis { get; init; } = [];

    // O recado do TEF para a tela, quando houver.
    public string? AvisoDoTef { get; init; }
}

/// <summary>O rastro do TEF num Hub recriado: o que este Conector sabe da
/// operação na versão anterior do Hub e no agente.</summary>
public sealed record RegistroDoHubAnteriorNoConector
{
    /// <summary>
    /// Identifies the operation in the earlier Hub version; either side below may be absent when
    /// only one of them still knows it.
    /// </summary>
    public required string OperationId { get; init; }
    public decimal? Valor { get; init; }
    public required DateTimeOffset Quando { get; init; }
    public RegistroDoHubAnterior? NoHub { get; init; }
    public OperacaoTef? NoAgente { get; init; }
}

/// <summary>A falha no pareamento com o Hub, com a causa para o operador.</summary>
public sealed class FalhaNoPareamento(string mensagem, Exception? causa = null)
    : Exception(mensagem, causa);
