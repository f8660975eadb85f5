/*
 * Turns a `ResumoDoHub` into a `Frase`: a title, a detail paragraph and a `Bom` flag for the
 * panel. `Descrever` switches on `Estado`. The three named states get fixed texts. Any other state
 * builds its detail by joining several parts: pairing time, TEF readiness, warning, pending
 * counters, items to check and leftovers from the previous hub. Each helper returns "" when it has
 * nothing to say, and otherwise starts with a space, so plain concatenation needs no separators.
 * `Bom` can only be true in the default branch, and only when every one of those parts is empty.
 */
using System.Globalization;
using System.Linq;
using PelraLia.Agent.Hub;
using PelraLia.Agent.Tef;
using PelraLia.Hub.ApiLocal;
using PelraLia.Hub.Comum;
using PelraLia.Hub.Pareamento;
using PelraLia.Hub.Tef;
using DesfechoTef = PelraLia.Agent.Tef.DesfechoTef;

namespace PelraLia.Agent.Janelas;

/// <summary>
/// O que o «Hub da loja» do painel diz do estado real do computador, a partir
/// do <c>ResumoDoHub</c>, em frases para quem está no caixa.
/// </summary>
internal static class FrasesDoHub
{
    /// <summary>
    /// `Bom` tells the caller whether the state needs no action; every fixed-state branch sets it
    /// to false.
    /// </summary>
    public sealed record Frase(string Titulo, string Detalhe, bool Bom);

    public static Frase Descrever(ResumoDoHub r)
    {
        switch (r.Estado)
        {
            // When `Motivo` is present it leads the detail, followed by ". ", before the fixed
            // advice.
            case EstadoDoHubLocal.NaoPareado:
                return new Frase(
                    "Este computador não é o hub da loja",
                    (r.Motivo is null ? "" : r.Motivo + ". ") +
                    "Sem o hub, este caixa não oferece o cartão pelo TEF, e a impressão segue como sempre. " +
                    "Para receber cartão pelo TEF aqui, gere o código na gestão (Configurações ▸ Hub da loja) " +
                    "e clique em Tornar este computador o hub da loja.",
                    Bom: false);

            // A revoked hub still appends `HubAnterior`, so leftovers from a previous hub stay
            // visible after revocation.
            case EstadoDoHubLocal.Revogado:
                return new Frase(
                    "Hub da loja revogado" + Loja(r),
                    "A gestão revogou este hub da loja: nenhum TEF novo por aqui. O que ficou sem confirmação " +
                    "continua guardado neste computador, para o suporte. Para usar este computador de novo, " +
                    "gere outro código na gestão e pareie." + HubAnterior(r),
                    Bom: false);

            // `Motivo` is shown with its first letter capitalized; without it a fixed fallback
            // phrase is used.
            case EstadoDoHubLocal.Recuperando:
                return new Frase(
                    "Hub da loja: recuperando",
                    Maiuscula(r.Motivo ?? "conferindo o que ficou em andamento") +
                    ". Enquanto isso, o caixa não começa TEF novo.",
                    Bom: false);

            // Covers every `Estado` value not matched above.
            default:
                // With the invariant culture, "/" and ":" in the format are literal, so the date
                // reads the same on any Windows locale. It is shown in the machine's local time.
                var pareado = r.Identidade is { } id
                    ? "Pareado em " + id.PareadoEm.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) + ". "
                    : "";
                // `Distinct` collapses repeated reasons before each one goes through
                // `ApiLocalDoHub.Frase`. An empty list is the only case reported as ready.
                var tef = r.MotivosDoTef.Count == 0
                    ? "TEF pronto para o cartão."
                    : "TEF indisponível: " +
                      string.Join("; ", r.MotivosDoTef.Distinct().Select(ApiLocalDoHub.Frase)) + ".";
                var aviso = r.AvisoDoTef is { } a ? " Atenção: " + a + "." : "";
                // `Bom` checks `Pendencias(r).Length` rather than `Pendencias` being null, because
                // a summary whose counters are all zero still yields "" and counts as good.
                return new Frase(
                    "Hub da loja" + Loja(r),
                    pareado + tef + aviso + Pendencias(r) + AConferir(r) + HubAnterior(r),
                    Bom: r.MotivosDoTef.Count == 0 && r.AvisoDoTef is null && r.DoHubAnterior.Count == 0
                         && r.AnterioresIlegiveis.Count == 0 && Pendencias(r).Length == 0 && r.AConferir.Count == 0);
        }
    }

    /// <summary>
    /// O que ficou do hub anterior neste computador: os registros que o hub de agora
    /// ainda não confirmou e o journal do hub anterior que não abriu na troca.
    /// </summary>
    private static string HubAnterior(ResumoDoHub r)
    {
        // Builds up to two sentences, each starting with a space, so it can be appended directly
        // after other text.
        var trechos = "";
        if (r.DoHubAnterior.Count > 0)
        {
            // Até três referências; o resto só na contagem.
            var refs = r.DoHubAnterior.Take(3).Select(Registro);
            // Example: 5 records list the first three and then " e mais 2".
            var mais = r.DoHubAnterior.Count > 3 ? " e mais " + (r.DoHubAnterior.Count - 3) : "";
            trechos += $" Há {r.DoHubAnterior.Count} registro(s) do hub anterior para conferir na gestão: "
                       + string.Join("; ", refs) + mais + ".";
        }
        // The unreadable journals are listed in full, joined by commas, with no cap.
        if (r.AnterioresIlegiveis.Count > 0)
            trechos += " O journal do hub anterior não abriu na troca e ficou guardado neste computador (" +
                       string.Join(", ", r.AnterioresIlegiveis) + "): chame o suporte para conferir o que ele tinha.";
        return trechos;
    }

    /// <summary>
    /// Produces "R$ value em dd/MM HH:mm (facts)". A null `Valor` prints "valor ?". Example: 12.5
    /// becomes "R$ 12,50", because of the pt-BR decimal comma.
    /// </summary>
    private static string Registro(RegistroDoHubAnteriorNoConector registro)
    {
        var valor = registro.Valor is { } v ? "R$ " + v.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) : "valor ?";
        var quando = registro.Quando.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
        var fatos = new List<string>();
        // The agent's outcome wins. The hub's NSU is used only when the agent has no record or no
        // outcome, and even then only if the hub has an NSU.
        if (registro.NoAgente is { Desfecho: { } d } ag) fatos.Add("o TEF respondeu: " + DesfechoDoAgente(d)
                                                                   + (ag.Resultado?.Nsu is { } n ? ", NSU " + n : "")
                                                                   + (ag.Resultado?.CodigoDeAutorizacao is { } a ? ", autorização " + a : ""));
        else if (registro.NoHub?.Nsu is { } nsu) fatos.Add("NSU " + nsu + (registro.NoHub!.Autorizacao is { } autorizacao ? ", autorização " + autorizacao : ""));
        // A second fact is always added. It is chosen by whether the current hub knows the order
        // at all, then whether it holds a `Comando`.
        fatos.Add(registro.NoHub is null ? "o hub de agora não conhece esta ordem"
            : registro.NoHub.Comando is null ? "ficou sem desfecho no hub anterior"
            : "o PelraLia não confirmou o registro");
        return valor + " em " + quando + " (" + string.Join("; ", fatos) + ")";
    }

    /// <summary>
    /// Any enum value not listed here reads "desconhecida".
    /// </summary>
    private static string DesfechoDoAgente(DesfechoTef d) => d switch
    {
        DesfechoTef.Aprovada => "aprovada",
        DesfechoTef.Negada => "negada",
        DesfechoTef.CanceladaNoTef => "cancelada na janela da Elgin",
        DesfechoTef.SemEfeito => "sem efeito",
        _ => "desconhecida",
    };

    /// <summary>
    /// Returns "" when there is no identity or the store name is null or empty; otherwise returns "
    /// — " plus the name.
    /// </summary>
    private static string Loja(ResumoDoHub r) =>
        string.IsNullOrEmpty(r.Identidade?.NomeDaLoja) ? "" : " — " + r.Identidade!.NomeDaLoja;

    /// <summary>
    /// Counters at zero or below are left out. If none remain, the result is "", exactly as when
    /// `Pendencias` is null.
    /// </summary>
    private static string Pendencias(ResumoDoHub r)
    {
        if (r.Pendencias is not { } p) return "";
        var partes = new List<string>();
        if (p.ComandosSemAck > 0) partes.Add($"{p.ComandosSemAck} registro(s) ainda sem confirmação do PelraLia");
        if (p.TentativasDesconhecidas > 0) partes.Add($"{p.TentativasDesconhecidas} TEF a conferir pelo gerente");
        if (p.ComandosMortos > 0) partes.Add($"{p.ComandosMortos} registro(s) recusado(s) — chame o suporte");
        return partes.Count == 0 ? "" : " Pendências: " + string.Join(" · ", partes) + ".";
    }

    /// <summary>O que a Elgin não completou na janela dela e precisa da conferência do gerente.</summary>
    private static string AConferir(ResumoDoHub r)
    {
        if (r.AConferir.Count == 0) return "";
        // Caps the list at three items, the same cap used in `HubAnterior`.
        var itens = r.AConferir.Take(3).Select(t =>
        {
            var valor = t.Valor is { } v ? "R$ " + v.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) : "valor ?";
            var quando = t.CriadaEm.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
            // O que o TEF disse depois, para o gerente decidir.
            string fim;
            // Priority order: the agent's later evidence, then the "UNKNOWN_RESULT" marker, then
            // the failure message, then a fixed fallback.
            if (t.EvidenciaDoAgente is { } ev)
                fim = "o TEF respondeu depois: " + Desfecho(ev.Desfecho) + Transacao(ev.Registro);
            else
                fim = t.ConferirPelaNuvem == "UNKNOWN_RESULT"
                    ? "o PelraLia não registrou o desfecho do TEF" + Transacao(t.Registro)
                    : t.Falha?.Mensagem ?? "sem resposta do TEF";
            // The refused-decision note is added whichever of the branches above produced `fim`.
            var apesar = t.DecisaoRecusada is null ? "" : "; o PelraLia recusou a autorização do gerente: decida de novo, com outra autorização";
            return valor + " em " + quando + " (" + fim + apesar + ")";
        });
        // Example: 4 items show three, then " e mais 1".
        var mais = r.AConferir.Count > 3 ? " e mais " + (r.AConferir.Count - 3) : "";
        return " A conferir no portal da Elgin: " + string.Join("; ", itens) + mais + ".";
    }

    /// <summary>
    /// Each part is optional and carries its own leading ", ". A null record, or one with neither
    /// field set, adds nothing.
    /// </summary>
    private static string Transacao(RegistroTef? registro) =>
        registro is null ? "" : (registro.Nsu is { } n ? ", NSU " + n : "")
        + (registro.CodigoDeAutorizacao is { } a ? ", autorização " + a : "");

    /// <summary>
    /// Matching is exact and case-sensitive; any other string reads "desconhecida".
    /// </summary>
    private static string Desfecho(string desfecho) => desfecho switch
    {
        "APPROVED" => "aprovada",
        "DENIED" => "negada",
        "CANCELLED" => "cancelada na janela da Elgin",
        "FAILED_NO_EFFECT" => "sem efeito",
        _ => "desconhecida",
    };

    /// <summary>
    /// Uppercases only the first character with invariant rules; an empty string is returned
    /// unchanged.
    /// </summary>
    private static string Maiuscula(string texto) =>
        texto.Length == 0 ? texto : char.ToUpperInvariant(texto[0]) + texto[1..];
}
