using PelraLia.Hub.Journal;

namespace PelraLia.Tests;

/// <summary>Guarda a chave do journal como veio: os testes do hub abrem o SQLCipher sem o DPAPI.</summary>
internal sealed class ProtetorQueNaoProtege : IProtetorDeChave
{
    public byte[] Proteger(byte[] chave) => chave;
    public byte[] Desproteger(byte[] protegida) => protegida;
}
