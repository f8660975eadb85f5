namespace PelraLia.Hub.Journal;

// O que protege, em repouso, a chave que cifra o journal neste Hub.

public interface IProtetorDeChave
{
    /// <summary>
    /// Protege a chave antes de ela ir para o arquivo.
    /// </summary>
    byte[] Proteger(byte[] chave);

    /// <summary>
    /// Recupera a chave protegida.
    /// </summary>
    byte[] Desproteger(byte[] protegida);
}
