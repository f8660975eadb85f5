using System.Text.Json.Nodes;

namespace PelraLia.Agent.Tef;

/// <summary>
/// Confere no arquivo config_tef.json do GERENCIADOR DA ELGIN se a opção que devolve
/// o foco ao caixa depois da transação está ligada.
/// </summary>
public static class GerenciadorDaElgin
{
    public const string ArquivoPadrao = @"C:\Elgin\TEF\config_tef.json";

    /// <summary>
    /// Chave do arquivo que guarda a opção "Configuração para alttab" do Elgin TEF Hub.
    /// </summary>
    public const string ChaveDoAltTab = "simular_alt_tab";

    public const string AvisoDoFoco =
        "a janela da Elgin não devolve o teclado ao caixa depois do cartão, e o próximo bipe se perde. " +
        "Ligue no Elgin TEF Hub: ícone da Elgin perto do relógio ▸ Configurações ▸ Geral ▸ " +
        "Configuração para alttab ▸ Habilitado";

    /// <returns>
    /// O aviso para o caixa quando a opção do ALT+TAB não está ligada, e <c>null</c>
    /// quando está ligada ou quando o arquivo não existe ou não pode ser lido.
    /// </returns>
    public static string? Conferir(string arquivo)
    {
        JsonNode? raiz;
        try
        {
            // A missing file means no warning, not a warning.
            if (!File.Exists(arquivo))
            {
                return null;
            }

            raiz = JsonNode.Parse(File.ReadAllText(arquivo));
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Aberto por outro programa, apagado no instante da leitura, ou corrompido.
            return null;
        }

        // A readable file without the key, or holding only the literal null, still gets the
        // warning. Only a missing or unreadable file stays silent.
        return AltTabLigado(raiz?[ChaveDoAltTab]) ? null : AvisoDoFoco;
    }

    /// <summary>
    /// Only a nonzero number or JSON true counts as on. A string such as "true", false, zero, null
    /// or an absent key all count as off, so 1 and 0.5 turn the warning off but "1" does not.
    /// </summary>
    private static bool AltTabLigado(JsonNode? valor) =>
        valor?.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.Number => valor.GetValue<decimal>() != 0,
            System.Text.Json.JsonValueKind.True => true,
            _ => false,
        };
}
