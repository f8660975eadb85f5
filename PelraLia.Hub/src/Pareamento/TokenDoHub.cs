using PelraLia.Hub.Sincronizacao;

namespace PelraLia.Hub.Pareamento;

/// <summary>
/// O desafio que a nuvem dá ao Hub: o Hub assina o texto de <see cref="ChaveDoHub.TextoDoDesafio"/> e o troca por um
/// token.
/// </summary>
public sealed record DesafioDoToken(
    string ChallengeId,
    string Nonce,
    DateTimeOffset HoraDoServidor);

/// <summary>
/// O token que a nuvem entregou em troca do desafio assinado, com o vencimento na hora da nuvem.
/// </summary>
public sealed record TokenRecebido(
    string Token,
    DateTimeOffset VenceEm,
    DateTimeOffset HoraDoServidor);

/// <summary>
/// O token com que o Hub fala com a nuvem: pede um desafio, assina com a chave do Hub, troca pelo token e o guarda
/// até vencer.
/// </summary>
public sealed class TokenDoHub(INuvemDoPareamento nuvem, ChaveDoHub chave, string hubId, TimeProvider relogio) : ITokenDoHub
{
    /// <summary>O token guardado e quando ele vence, na hora do Hub.</summary>
    private volatile Guardado? _atual;

    /// <summary>
    /// Avisado a cada resposta da nuvem com a hora dela e quando o pedido saiu e voltou (a forma de
    /// <c>VigiaDoRelogio.Registrar</c>).
    /// </summary>
    public Action<DateTimeOffset, DateTimeOffset, DateTimeOffset>? AoOuvirANuvem { get; init; }

    public async Task<string> Obter(CancellationToken ct)
    {
        if (_atual is { } guardado && relogio.GetUtcNow() < guardado.VenceEm)
        {
            return guardado.Token;
        }
        try
        {
            var enviado = relogio.GetUtcNow();
            var desafio = await nuvem.PedirDesafio(hubId, ct);
            AoOuvirANuvem?.Invoke(desafio.HoraDoServidor, enviado, relogio.GetUtcNow());

            var assinatura = chave.Assinar(ChaveDoHub.TextoDoDesafio(hubId, desafio.ChallengeId, desafio.Nonce));
            enviado = relogio.GetUtcNow();
            var recebido = await nuvem.TrocarPorToken(hubId, desafio.ChallengeId, assinatura, ct);
            var chegou = relogio.GetUtcNow();
            AoOuvirANuvem?.Invoke(recebido.HoraDoServidor, enviado, chegou);

            // The lifetime is measured on the cloud's clock and laid onto the hub's, so a skewed
            // hub clock neither keeps a dead token nor drops a live one.
            _atual = new Guardado(recebido.Token, chegou + (recebido.VenceEm - recebido.HoraDoServidor));
            return recebido.Token;
        }
        catch (RecusaDaNuvem recusa)
        {
            // Callers of the token know TokenIndisponivel; the cloud's code (hub_revoked,
            // cloud_unreachable...) goes with it.
            throw new TokenIndisponivel(recusa.Codigo, recusa.Message);
        }
    }

    public void Invalidar() => _atual = null;

    private sealed record Guardado(string Token, DateTimeOffset VenceEm);
}
