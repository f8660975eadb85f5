/*
 * Reads the assembly's informational version, falling back to "0.0.0", and splits it at '+' into
 * the number and the first seven characters of the suffix, shown only when the suffix has at least
 * seven.
 */
using System.Reflection;

namespace PelraLia.Agent;

public static class Versao
{
    private static readonly string Completa =
        typeof(Versao).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    public static string Numero => Completa.Split('+')[0];

    public static string? Commit
    {
        get
        {
            var partes = Completa.Split('+');
            return partes is [_, var hash, ..] && hash.Length >= 7 ? hash[..7] : null;
        }
    }

    public static string ParaLer => Commit is { } commit ? $"{Numero} ({commit})" : Numero;
}
