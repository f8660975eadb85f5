using SQLitePCL;

namespace PelraLia.Hub.Journal;

/// <summary>
/// O SQLCipher nativo por baixo do Microsoft.Data.Sqlite. Chamar antes da primeira conexão de
/// quem abre um banco cifrado; chamar de novo não faz nada.
/// </summary>
public static class SqlCipher
{
    private static readonly Lock Trava = new();
    private static bool _carregado;

    public static void Carregar()
    {
        using (Trava.EnterScope())
        {
            if (_carregado) return;

            // The copy beside the assembly comes first; failing that, the system's search path.
            var nome = OperatingSystem.IsWindows() ? "sqlcipher.dll" : "libsqlcipher.so";
            var biblioteca = System.Runtime.InteropServices.NativeLibrary.TryLoad(
                Path.Combine(AppContext.BaseDirectory, nome), out var aoLado)
                ? aoLado
                : System.Runtime.InteropServices.NativeLibrary.Load(nome);

            // "sqlcipher" is a name Microsoft.Data.Sqlite knows to support the Password keyword.
            SQLite3Provider_dynamic_cdecl.Setup("sqlcipher", new Exportacoes(biblioteca));
            raw.SetProvider(new SQLite3Provider_dynamic_cdecl());
            _carregado = true;
        }
    }

    /// <summary>A function the library lacks comes back as zero, which the provider tolerates.</summary>
    private sealed class Exportacoes(IntPtr biblioteca) : IGetFunctionPointer
    {
        public IntPtr GetFunctionPointer(string nome)
            => System.Runtime.InteropServices.NativeLibrary.TryGetExport(biblioteca, nome, out var funcao) ? funcao : IntPtr.Zero;
    }
}
