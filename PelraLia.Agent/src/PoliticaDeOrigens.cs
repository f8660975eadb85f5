/*
 * Decides whether a request origin is accepted. The configured origins are normalized once, at
 * construction, into a case-insensitive set, and an incoming origin goes through the same trimming
 * before lookup. An origin that is not listed passes only when local origins are allowed and it is
 * an http or https loopback root.
 */
namespace PelraLia.Agent;

public sealed class PoliticaDeOrigens
{
    private ConfiguracaoDoAgente _configuracao;
    private readonly HashSet<string> _permitidas;

    public PoliticaDeOrigens(ConfiguracaoDoAgente configuracao)
    {
        _configuracao = configuracao;
        _permitidas = new HashSet<string>(
            _configuracao.Origens.Select(Normalizar),
            StringComparer.OrdinalIgnoreCase);
    }

    public bool Permite(string? origem)
    {
        if (string.IsNullOrWhiteSpace(origem))
        {
            return false;
        }

        var normal = Normalizar(origem);
        if (_permitidas.Contains(normal))
        {
            return true;
        }

        return _configuracao.PermitirOrigensLocais && EOrigemLocal(normal);
    }

    private static string Normalizar(string origem) => origem.Trim().TrimEnd('/');

    private static bool EOrigemLocal(string origem)
    {
        if (!Uri.TryCreate(origem, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        if (uri.AbsolutePath is not ("/" or ""))
        {
            return false;
        }

        return uri.Host is "127.0.0.1" or "localhost" or "[::1]";
    }
}
