// Stand-in for DPAPI, System.Security.Cryptography.ProtectedData (the package is referenced only on Windows; on
// Linux its Protect/Unprotect throw PlatformNotSupportedException). It hands on to ASP.NET Core Data Protection
// (shared framework) with a key ring in a folder of the current user, ~/.local/share/ZaldaNia/chaves-dpapi
// (LocalApplicationData), mode 700. The optional entropy and the scope become the protector's purposes, so,
// as with DPAPI, bytes protected with one entropy do not come back with another. Only what the Agent calls.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
}

internal static class ProtectedData
{
    private static readonly Lazy<IDataProtectionProvider> Provedor = new(() =>
    {
        var pasta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "ZaldaNia", "chaves-dpapi");
        // As chaves ficam só com este usuário, como as da DPAPI (este arquivo só entra no build do Linux).
#pragma warning disable CA1416
        Directory.CreateDirectory(pasta, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
#pragma warning restore CA1416
        // O nome fixo: o que foi protegido volta mesmo com o programa em outra pasta.
        return DataProtectionProvider.Create(new DirectoryInfo(pasta), b => b.SetApplicationName("ZaldaNia"));
    });

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protetor(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        Protetor(optionalEntropy, scope).Unprotect(encryptedData);

    private static IDataProtector Protetor(byte[]? entropia, DataProtectionScope escopo) =>
        Provedor.Value.CreateProtector("ProtectedData", escopo.ToString(), Convert.ToBase64String(entropia ?? []));
}
