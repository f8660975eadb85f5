using System.Text.Json.Nodes;

namespace PelraLia.Hub.Tef;

/// <summary>
/// Tudo o que um caso de uso escreve no mundo em uma transição. O motor aplica isto e
/// nada mais, e só o faz porque sabe que o caso de uso não toca I/O nem relógio.
/// </summary>
internal sealed record Efeitos
{
    /// <summary>
    /// Every member is optional. Because the engine applies only what is here, a null member means
    /// that part is not written in this transition.
    /// </summary>
    public RegistroTef? Registro { get; init; }

    public string? ResultadoHash { get; init; }

    public CodigoEMensagem? Recusa { get; init; }

    public CodigoEMensagem? Falha { get; init; }

    public ImpressoraDoCaixa? Impressora { get; init; }

    /// <summary>Presente no cancelamento e em nada mais</summary>
    public OriginalDoCancelamento? Original { get; init; }
}
