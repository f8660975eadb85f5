using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// O que volta de um envio. O <c>status</c> do envelope ja classifica a recusa, mas o do HTTP
/// e o que o worker usa para saber se vale mandar outra vez e se o token ainda serve. Separar os dois e
/// o que impede chamar de "recusada" uma tentativa que nem chegou a ser lida.
/// </summary>
public sealed record RespostaDaNuvem(int? Status, JsonObject? Corpo, DateTimeOffset? HoraDoServidor = null, string? Falha = null)
{
    /// <summary>
    /// Status and body are null here, which separates "no answer at all" from an answer the cloud
    /// refused.
    /// </summary>
    public static RespostaDaNuvem SemResposta(string motivo) => new(null, null, null, motivo);
}

public sealed class TokenIndisponivel(string codigo, string mensagem) : Exception(mensagem)
{
    public string Codigo { get; } = codigo;
}

/// <summary>
/// O POST de comandos do contrato v1.
/// </summary>
public sealed class NuvemDoHubHttp(HttpClient http) : INuvemDoHub
{
    public const string Rota = "v1/hub/comandos";

    public async Task<RespostaDaNuvem> EnviarComando(string envelope, string token, CancellationToken ct)
    {
        using var pedido = new HttpRequestMessage(HttpMethod.Post, Rota)
        {
            Content = new StringContent(envelope, Encoding.UTF8, "application/json"),
        };
        // The token goes on each request rather than on the shared client, so a renewed token
        // applies right away.
        pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            using var resposta = await http.SendAsync(pedido, ct);
            var texto = await resposta.Content.ReadAsStringAsync(ct);
            JsonObject? corpo = null;
            // A body that is empty, not JSON, or not an object becomes null while the HTTP status
            // is still returned.
            try { corpo = texto.Length == 0 ? null : JsonNode.Parse(texto) as JsonObject; }
            catch (JsonException) { }
            // The server Date header is kept alongside the status for the caller.
            return new RespostaDaNuvem((int)resposta.StatusCode, corpo, resposta.Headers.Date);
        }
        catch (HttpRequestException e) { return RespostaDaNuvem.SemResposta($"rede: {e.Message}"); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation by the caller's own token is rethrown; only a timeout is turned into a
            // missing answer.
            return RespostaDaNuvem.SemResposta("tempo esgotado");
        }
    }
}

/// <summary>
/// Os codigos que a nuvem devolve e o que cada um faz com o comando. Um codigo fora da tabela e repetido.
/// </summary>
public static class CodigosDaRota
{
    /// <summary>
    /// Any code absent from this table falls back to Repetir in Efeito.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, EfeitoDaResposta> Efeitos = new Dictionary<string, EfeitoDaResposta>
    {
        ["validation_failed"] = EfeitoDaResposta.Morto,
        ["schema_unsupported"] = EfeitoDaResposta.Morto,
        // Protocolo do envelope incompatível: a fila inteira está presa atrás do comando ruim — parar, não morrer só
        // ele. Sem esta entrada caía no ramo repetir, o comando voltava a cada poll para sempre e a fila nunca andava.
        ["protocol_unsupported"] = EfeitoDaResposta.Parar,
        ["hub_token_invalid"] = EfeitoDaResposta.RenovarToken,
        ["hub_revoked"] = EfeitoDaResposta.Parar,
        ["credential_mismatch"] = EfeitoDaResposta.Morto,
        ["idempotency_conflict"] = EfeitoDaResposta.Morto,
        ["idempotency_in_progress"] = EfeitoDaResposta.Repetir,
        ["manager_authorization_invalid"] = EfeitoDaResposta.Morto,
        ["adoption_incomplete"] = EfeitoDaResposta.Morto,
        ["decision_refused"] = EfeitoDaResposta.Repetir,
        ["rate_limited"] = EfeitoDaResposta.Repetir,
        ["upstream_unavailable"] = EfeitoDaResposta.Repetir,
    };

    public static EfeitoDaResposta Efeito(string codigo)
        => Efeitos.TryGetValue(codigo, out var e) ? e : EfeitoDaResposta.Repetir;
}
