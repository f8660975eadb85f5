using System.Text.Json;

namespace PelraLia.Agent.Balanca;

/// <summary>
/// A balança que o cliente escolheu, em <c>balanca.json</c> na pasta de
/// dados do Agente.
/// </summary>
public sealed class EscolhaDaBalanca
{
    /// <summary>O arquivo dentro da pasta de dados do Agente.</summary>
    public const string NomeDoArquivo = "balanca.json";

    /// <summary>
    /// The file path is fixed at construction; moving the data folder needs a new instance.
    /// </summary>
    private readonly string _arquivo;
    private ConfiguracaoDaBalanca? _atual;
    /// <summary>
    /// The lock pairs the file write with the in-memory choice so a reader never sees one without
    /// the other.
    /// </summary>
    private readonly object _tranca = new();

    /// <summary>
    /// Lê a escolha guardada; quando o arquivo não vale, a escolha fica nula
    /// e o motivo vai em <see cref="Problema"/>.
    /// </summary>
    public EscolhaDaBalanca(ConfiguracaoDoAgente configuracao)
    {
        _arquivo = Path.Combine(configuracao.PastaDeDados, NomeDoArquivo);
        // An invalid file does not stop start-up: the choice stays null and the reason waits in
        // Problema.
        _atual = Ler();
    }

    /// <summary>A balança escolhida agora; nula quando o cliente não disse qual é.</summary>
    /// <remarks>
    /// A escolha pode mudar com o Conector no ar: a leitura pega o que
    /// estiver aqui na hora da pesagem.
    /// </remarks>
    public ConfiguracaoDaBalanca? Atual
    {
        get { lock (_tranca) return _atual; }
    }

    /// <summary>O motivo de a escolha do arquivo não valer, pra aba dizer no campo.</summary>
    public string? Problema { get; private set; }

    /// <summary>
    /// Guarda a escolha: tem de passar em <see cref="ConfiguracaoDaBalanca.Problema"/>
    /// antes de tocar o disco. <c>null</c> apaga o que havia.
    /// </summary>
    public void Guardar(ConfiguracaoDaBalanca? balanca)
    {
        // Validation happens before the lock and the disk, so an invalid choice leaves both the
        // file and the current choice untouched.
        var erro = balanca?.Problema();
        if (erro is not null)
            throw new InvalidOperationException(erro);

        lock (_tranca)
        {
            if (balanca is null)
            {
                // Clearing a choice that was never saved is not an error.
                if (File.Exists(_arquivo))
                    File.Delete(_arquivo);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
                // JSON em UTF-8 sem BOM, o padrão de File.WriteAllText.
                File.WriteAllText(_arquivo, JsonSerializer.Serialize(balanca, Formato));
            }
            // Memory changes only after the file write succeeded; a failed write throws and keeps
            // the old choice.
            _atual = balanca;
            // A successful save replaces whatever was wrong with the file read at start.
            Problema = null;
        }
    }

    /// <summary>O arquivo como ele é: nulo quando não existe, o motivo quando não vale.</summary>
    private ConfiguracaoDaBalanca? Ler()
    {
        if (!File.Exists(_arquivo))
            return null;
        try
        {
            var balanca = JsonSerializer.Deserialize<ConfiguracaoDaBalanca>(
                File.ReadAllText(_arquivo), Formato);
            // The literal JSON null deserialises to null and is reported as an empty file.
            if (balanca is null)
            {
                Problema = $"{NomeDoArquivo}: o arquivo está vazio";
                return null;
            }
            var problema = balanca.Problema();
            if (problema is not null)
            {
                Problema = $"{NomeDoArquivo}: {problema}";
                return null;
            }
            return balanca;
        }
        catch (Exception e) when (e is JsonException or IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            Problema = $"{NomeDoArquivo}: {e.Message}";
            return null;
        }
    }

    /// <summary>O jeito do arquivo: os padrões da web, com recuo.</summary>
    private static readonly JsonSerializerOptions Formato = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
