using System.Text.Json.Nodes;
using PelraLia.Hub.Comum;

namespace PelraLia.Hub.Agente;

/// <summary>
/// A confirmação ao Agente do estado de uma operação do dispositivo.
/// </summary>
public sealed record ConfirmacaoAoAgente(
    string DeviceOperationId,
    EstadoNoAgente Estado,
    System.DateTimeOffset ConfirmadaEm)
{
    /// <summary>
    /// The state goes out through the same vocabulary as OperacaoNoAgente, so both sides read it
    /// with EstadoDe.
    /// </summary>
    public JsonObject ParaJson() => new()
    {
        ["deviceOperationId"] = DeviceOperationId,
        ["state"] = OperacaoNoAgente.Texto(Estado),
        ["acknowledgedAt"] = Tempo.Utc(ConfirmadaEm),
    };
}
