using System.Security.Cryptography;
using System.Text;

namespace PelraLia.Agent.Janelas;

/// <summary>
/// Os nomes do mutex e dos sinais de um Conector. Cada pasta de dados tem os seus; a pasta
/// padrão usa os de sempre.
/// </summary>
public sealed record InstanciaDoConector(string Mutex, string AbrirPainel, string Sair)
{
    /// <summary>A do Conector na pasta de dados padrão.</summary>
    public static readonly InstanciaDoConector Padrao =
        new(@"Local\ZaldaNia", Sinais.AbrirPainel, Sinais.Sair);

    public static InstanciaDoConector Para(ConfiguracaoDoAgente configuracao)
    {
        var pasta = Normalizar(configuracao.PastaDeDados);
        // The default data folder keeps the default names, so copies using it still see each
        // other's signals.
        if (string.Equals(pasta, Normalizar(new ConfiguracaoDoAgente().PastaDeDados), StringComparison.OrdinalIgnoreCase))
            return Padrao;
        // The path is upper-cased before hashing, so folders differing only in case get the same
        // names, matching the case-insensitive comparison above. The first 16 hex characters are
        // the first 8 bytes of the hash.
        var marca = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pasta.ToUpperInvariant()))).Substring(0, 16);
        var nome = @"Local\ZaldaNia-" + marca;
        return new InstanciaDoConector(nome, nome + ".AbrirPainel", nome + ".Sair");
    }

    /// <summary>Toma o mutex desta instância. <c>null</c> se outro Conector já o tem.</summary>
    public IDisposable? Tomar()
    {
        // Passing true asks to own the mutex. The out flag is true only when this call created it,
        // which means no other Conector holds it.
        var mutex = new System.Threading.Mutex(true, Mutex, out var criado);
        if (criado) return mutex;
        // The handle is closed at once so a failed attempt does not hold the mutex open.
        mutex.Dispose();
        return null;
    }

    /// <summary>
    /// Full path without a trailing separator, so "C:\x\" and "C:\x" compare equal.
    /// </summary>
    private static string Normalizar(string pasta) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(pasta));
}
