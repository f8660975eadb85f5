/*
 * Produces a deterministic JSON text for a `JsonNode` tree, plus its SHA-256 digest. `Escrever`
 * walks the tree recursively and writes no whitespace: object keys sorted ordinally, arrays kept
 * in order. Numbers must be integers within ±(2^53 − 1); anything else throws `ArgumentException`.
 * `Texto` escapes strings, leaving non-control characters raw. `Hash` digests the UTF-8 bytes of
 * that text, so any difference in ordering, escaping or number form changes the result.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PelraLia.Hub.Comum;

/// <summary>
/// O mesmo texto canônico do PelraLia: chaves em ordem ordinal, sem espaço,
/// só inteiro seguro como número, texto no formato do JSON. O agente responde
/// o hash do que executou do pedido do hub — as duas pontas precisam chegar
/// ao mesmo texto.
/// </summary>
public static class TextoCanonico
{
    /// <summary>Maior inteiro que um número do JavaScript guarda sem perda (2^53 − 1).</summary>
    private const long MaiorInteiroSeguro = 9_007_199_254_740_991L;

    /// <summary>
    /// A null node yields "null".
    /// </summary>
    public static string De(JsonNode? valor)
    {
        var sb = new StringBuilder();
        Escrever(valor, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Returns 64 lowercase hex characters.
    /// </summary>
    public static string Hash(JsonNode? valor) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(De(valor))));

    private static void Escrever(JsonNode? valor, StringBuilder sb)
    {
        switch (valor)
        {
            case null:
                sb.Append("null");
                return;

            case JsonObject obj:
                sb.Append('{');
                var primeiro = true;
                // Ordinal order compares UTF-16 code units. Example: keys "b", "a", "B" are
                // written as "B", "a", "b".
                foreach (var (chave, filho) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    if (!primeiro) sb.Append(',');
                    primeiro = false;
                    Texto(chave, sb);
                    sb.Append(':');
                    Escrever(filho, sb);
                }
                sb.Append('}');
                return;

            case JsonArray lista:
                sb.Append('[');
                for (var i = 0; i < lista.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Escrever(lista[i], sb);
                }
                sb.Append(']');
                return;

            case JsonValue v:
                // The value kind decides the output form; strings go through the same escaping as
                // keys.
                switch (v.GetValueKind())
                {
                    case System.Text.Json.JsonValueKind.String:
                        Texto(v.GetValue<string>(), sb);
                        return;
                    case System.Text.Json.JsonValueKind.True:
                        sb.Append("true");
                        return;
                    case System.Text.Json.JsonValueKind.False:
                        sb.Append("false");
                        return;
                    case System.Text.Json.JsonValueKind.Null:
                        sb.Append("null");
                        return;
                    // Tries three reads in turn: a stored int, a stored long, then a `JsonElement`
                    // parsed from text. Example: 9007199254740992 passes none of them, and neither
                    // does 3.5, so both reach the throw.
                    case System.Text.Json.JsonValueKind.Number:
                        // The hub builds its nodes from C# ints (schemaVersion, installments), held as int.
                        if (v.TryGetValue<int>(out var i32))
                        {
                            sb.Append(i32.ToString(CultureInfo.InvariantCulture));
                            return;
                        }
                        if (v.TryGetValue<long>(out var i64) && Math.Abs(i64) <= MaiorInteiroSeguro)
                        {
                            sb.Append(i64.ToString(CultureInfo.InvariantCulture));
                            return;
                        }
                        if (v.TryGetValue<System.Text.Json.JsonElement>(out var el)
                            && el.TryGetInt64(out var raw) && Math.Abs(raw) <= MaiorInteiroSeguro)
                        {
                            sb.Append(raw.ToString(CultureInfo.InvariantCulture));
                            return;
                        }
                        // Leaves the inner switch, falling through to the throw below.
                        break;
                }
                throw new ArgumentException(
                    "payload do hub: só inteiros seguros como número, e veio " + v.ToJsonString());

            default:
                // Reached by any `JsonNode` subtype that is not an object, array or value.
                throw new ArgumentException("payload do hub: valor que não é JSON");
        }
    }

    private static void Texto(string texto, StringBuilder sb)
    {
        sb.Append('"');
        for (var i = 0; i < texto.Length; i++)
        {
            var c = texto[i];
            switch (c)
            {
                case '"': sb.Append("\\\""); continue;
                case '\\': sb.Append("\\\\"); continue;
                case '\b': sb.Append("\\b"); continue;
                case '\f': sb.Append("\\f"); continue;
                case '\n': sb.Append("\\n"); continue;
                case '\r': sb.Append("\\r"); continue;
                case '\t': sb.Append("\\t"); continue;
                case '\v': break; // nunca \v; cai no \u000b de baixo
            }

            // Unicode cru; só controle e substituto sem par saem como \uXXXX.
            if (c < 0x20 || (char.IsSurrogate(c) && !ParDeSubstitutos(texto, i)))
                sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else
                sb.Append(c);
        }
        sb.Append('"');
    }

    /// <summary>
    /// A high surrogate is paired only if a low one follows it; a low surrogate is paired only if a
    /// high one precedes it.
    /// </summary>
    private static bool ParDeSubstitutos(string texto, int i) =>
        char.IsHighSurrogate(texto[i]) ? i + 1 < texto.Length && char.IsLowSurrogate(texto[i + 1])
                                       : i > 0 && char.IsHighSurrogate(texto[i - 1]);
}
