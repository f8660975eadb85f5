using System.Text.Json;
using PelraLia.Agent.Instalacao;
using PelraLia.Agent.Tef;

namespace PelraLia.Agent;

/// <summary>
/// A configuração do Conector: o <c>conector.json</c> ao lado do executável, que o instalador
/// leva junto. Sem o arquivo, valem os padrões. Os nomes no arquivo são os daqui em camelCase.
/// </summary>
public sealed class ConfiguracaoDoAgente
{
    /// <summary>O arquivo, ao lado do executável.</summary>
    public const string NomeDoArquivo = "conector.json";

    /// <summary>
    /// Web defaults: camelCase names, read case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>A porta em 127.0.0.1.</summary>
    public int Porta { get; init; } = 17890;

    /// <summary>O registro, os journals e as escolhas deste computador. O padrão é a pasta da instalação.</summary>
    public string PastaDeDados { get; init; } = LocalDaInstalacao.DoUsuario().Pasta;

    /// <summary>As páginas que podem chamar o Conector.</summary>
    public IEnumerable<string> Origens { get; init; } = ["https://pelralia.example", "https://erp.vital.example"];

    /// <summary>Se as páginas do próprio computador (127.0.0.1, localhost) também podem.</summary>
    public bool PermitirOrigensLocais { get; init; }

    /// <summary>O E1_Connect da Elgin. Sem a seção, o TEF fica desligado.</summary>
    public OpcoesDoElginTefWeb? Tef { get; init; }

    /// <summary>O hub da loja: a nuvem e os laços de relato e de manutenção.</summary>
    public ConfiguracaoDoHub Hub { get; init; } = new();

    /// <summary>Por que a seção do hub não vale; <c>null</c> quando vale.</summary>
    public string? ErroNoHub => Hub.Erro();

    /// <summary>Lê o <c>conector.json</c> da pasta; sem o arquivo, os padrões.</summary>
    public static ConfiguracaoDoAgente Carregar(string pasta)
    {
        var arquivo = Path.Combine(pasta, NomeDoArquivo);
        if (!File.Exists(arquivo)) return new ConfiguracaoDoAgente();
        // A property missing from the file keeps its default; a file holding only null gives the
        // defaults too.
        return JsonSerializer.Deserialize<ConfiguracaoDoAgente>(File.ReadAllText(arquivo), Json) ?? new ConfiguracaoDoAgente();
    }
}

/// <summary>A seção <c>hub</c> do <c>conector.json</c>.</summary>
public sealed class ConfiguracaoDoHub
{
    /// <summary>A nuvem do PelraLia; as rotas do hub são relativas a ela.</summary>
    public string Nuvem { get; init; } = "https://api.pelralia.example/";

    /// <summary>O tempo de cada chamada à nuvem.</summary>
    public int TempoLimiteSegundos { get; init; } = 30;

    /// <summary>Se a via do cliente que não saiu na hora é impressa depois.</summary>
    public bool ImprimirViaTardia { get; init; } = true;

    public int IntervaloDoRelatoSegundos { get; init; } = 60;

    /// <summary>A conferência, o backup e a retenção dos journals.</summary>
    public int IntervaloDaManutencaoMinutos { get; init; } = 60;

    /// <summary>
    /// The trailing slash is added when missing, so a relative route such as "v1/hub/comandos"
    /// keeps the path of the address instead of replacing its last segment.
    /// </summary>
    public Uri Endereco() => new(Nuvem.EndsWith('/') ? Nuvem : Nuvem + "/");

    /// <summary>
    /// Https anywhere, or http only on this computer. Every time must be positive.
    /// </summary>
    internal string? Erro()
    {
        if (!Uri.TryCreate(Nuvem, UriKind.Absolute, out var uri)
            || !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return $"o endereço da nuvem precisa ser https: {Nuvem}";
        if (TempoLimiteSegundos <= 0 || IntervaloDoRelatoSegundos <= 0 || IntervaloDaManutencaoMinutos <= 0)
            return "o tempo-limite e os intervalos do hub precisam ser maiores que zero";
        return null;
    }
}
