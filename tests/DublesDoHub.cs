using PelraLia.Hub.Journal;
using PelraLia.Hub.Sincronizacao;

namespace PelraLia.Tests;

/// <summary>Guarda a chave do journal como veio: os testes do hub abrem o SQLCipher sem o DPAPI.</summary>
internal sealed class ProtetorQueNaoProtege : IProtetorDeChave
{
    public byte[] Proteger(byte[] chave) => chave;
    public byte[] Desproteger(byte[] protegida) => protegida;
}

/// <summary>Um token que a nuvem de mentira não confere.</summary>
internal sealed class TokenFixo : ITokenDoHub
{
    public Task<string> Obter(CancellationToken ct) => Task.FromResult("token");
    public void Invalidar() { }
}
