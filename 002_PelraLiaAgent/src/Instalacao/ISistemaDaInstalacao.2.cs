namespace PelraLia.Agent.Instalacao;

/// <summary>Como o programa foi chamado: para rodar, instalar ou desinstalar.</summary>
public enum ModoDeExecucao { Rodar, Instalar, Desinstalar }

/// <summary>Tudo o que a instalação mexe no computador, atrás de uma interface.</summary>
public interface ISistemaDaInstalacao
{
    string PastaDoMenuIniciar { get; }
    string PastaDeInicializar { get; }

    /// <summary>Para os outros processos com esses nomes, menos o atual; devolve o nome do que foi parado.</summary>
    IReadOnlyList<string> PararOutros(IReadOnlyList<string> nomes, int processoAtual);

    bool Existe(string caminho);

    void Copiar(string origem, string destino);

    /// <summary>Tira do arquivo a marca de "veio da internet".</summary>
    void TirarMarcaDaInternet(string arquivo);

    void ApagarArquivo(string caminho);
    void CriarAtalho(string atalho, string alvo, string argumentos, string descricao);

    void ApagarInicioPeloRegistro(string nome);
    /// <summary>
    /// The values are written under the given key, and ApagarDesinstalacao removes that same key.
    /// </summary>
    void GravarDesinstalacao(string chave, IReadOnlyDictionary<string, object> valores);
    void ApagarDesinstalacao(string chave);

    void Iniciar(string executavel, string argumentos);

    /// <summary>Apaga a pasta só depois que este processo sair.</summary>
    void ApagarPastaDepoisDeSair(string pasta);
}
