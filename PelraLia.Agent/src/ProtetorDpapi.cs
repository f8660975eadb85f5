using System.Security.Cryptography;
using System.Text;
using PelraLia.Hub.Journal;

namespace PelraLia.Agent;

/// <summary>
/// A Proteção de Dados do Windows (DPAPI) do usuário atual, com a finalidade como entropia: o que
/// foi protegido para uma finalidade não volta por outra, nem com outro usuário do Windows.
/// </summary>
public sealed class ProtetorDpapi(string finalidade) : IProtetorDeChave
{
    /// <summary>The purpose goes in as its UTF-8 bytes.</summary>
    private readonly byte[] _entropia = Encoding.UTF8.GetBytes(finalidade);

    public byte[] Proteger(byte[] chave) =>
        ProtectedData.Protect(chave, _entropia, DataProtectionScope.CurrentUser);

    public byte[] Desproteger(byte[] protegida) =>
        ProtectedData.Unprotect(protegida, _entropia, DataProtectionScope.CurrentUser);
}
