using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelraLia.Hub.Agente;

/// <summary>
/// Uma impressão de texto que o Hub entrega ao agente. TrabalhoId vai no jobId do corpo.
/// </summary>
public sealed record ImpressaoDeTexto(
    string TrabalhoId,
    string Impressora,
    int LarguraDoPapelMm,
    string NomeDoDocumento,
    string Texto,
    bool Cortar
)
{
    /// <summary>
    /// These keys are the wire names the agent reads. Renaming a record property leaves them
    /// unchanged, but editing a key string breaks the body. Each call builds a new object.
    /// </summary>
    public JsonObject ParaJson() =>
        new()
        {
            ["jobId"] = TrabalhoId,
            ["printer"] = Impressora,
            ["paperWidthMm"] = LarguraDoPapelMm,
            ["documentName"] = NomeDoDocumento,
            ["text"] = Texto,
            ["cut"] = Cortar,
        };
}
