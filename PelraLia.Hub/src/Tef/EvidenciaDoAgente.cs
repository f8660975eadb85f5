using System.Text.Json.Nodes;

namespace PelraLia.Hub.Tef;

/// <summary>
/// O que o agente entregou depois de o hub fechar a tentativa como desconhecida: o desfecho (no texto do
/// contrato), a transação e a falha. Não muda o estado; fica para o gerente decidir.
/// </summary>
public sealed record EvidenciaDoAgente(string Desfecho, RegistroTef? Registro, CodigoEMensagem? Falha)
{
    /// <summary>Os mesmos nomes da conclusão mandada à nuvem.</summary>
    public JsonObject ParaJson() => new()
    {
        ["outcome"] = Desfecho,
        ["transaction"] = Registro?.ParaJson(),
        ["failure"] = Falha?.ParaJson(),
    };

    public static EvidenciaDoAgente DeJson(JsonObject o) => new(
        (string)o["outcome"]!,
        o["transaction"] is JsonObject r ? RegistroTef.DeJson(r) : null,
        CodigoEMensagem.DeJson(o["failure"]));
}
