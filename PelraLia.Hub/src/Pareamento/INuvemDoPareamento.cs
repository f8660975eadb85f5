using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PelraLia.Hub.Pareamento;

/// <summary>
/// As chamadas que o pareamento e o token do Hub fazem à nuvem.
/// </summary>
public interface INuvemDoPareamento
{
    Task<IdentidadeRecebida> Parear(PedidoDePareamento pedido, CancellationToken ct);

    /// <summary>
    /// The challengeId this call returns is passed to TrocarPorToken together with a signature.
    /// </summary>
    Task<DesafioDoToken> PedirDesafio(string hubId, CancellationToken ct);

    Task<TokenRecebido> TrocarPorToken(string hubId, string challengeId, string assinatura, CancellationToken ct);

    /// <summary>
    /// This call needs a token obtained from TrocarPorToken.
    /// </summary>
    Task<DateTimeOffset> Relatar(JsonObject relato, string token, CancellationToken ct);
}
