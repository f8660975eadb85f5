namespace PelraLia.Agent.Instalacao;

/// <summary>
/// O que a instalação e a desinstalação precisam do Windows: arquivos, atalhos,
/// registro e processos. Uma interface para o teste poder simular um Windows em memória no
/// lugar do <see cref="SistemaDoWindows"/> e conferir o que a instalação faria, sem registro
/// nenhum.
/// </summary>
public interface ISistemaDaInstalacao
{
    /// <summary>O Iniciar do Windows deste usuário.</summary>
    string PastaDoMenuIniciar { get; }

    /// <summary>A pasta <c>Inicializar</c> deste usuário, onde o atalho de iniciar com o PC fica.</summary>
    string PastaDeInicializar { get; }

    /// <summary>
    /// Pede aos outros Conectores desta sessão para sair e encerra os que não saíram. Devolve
    /// os que estavam rodando.
    /// </summary>
    IReadOnlyList<string> PararOutros(IReadOnlyList<string> nomes, int processoAtual);

    /// <summary>Se existe o arquivo.</summary>
    bool Existe(string caminho);

    /// <summary>Copia, criando as pastas. No que existe, sobrescreve.</summary>
    void Copiar(string origem, string destino);

    /// <summary>Tira a marca de "arquivo veio da internet", sem erro se não houver.</summary>
    void TirarMarcaDaInternet(string arquivo);

    /// <summary>O Windows recusa apagar o que está aberto; quem chama trata.</summary>
    void ApagarArquivo(string caminho);

    /// <summary>
    /// Cria o atalho, com a pasta do alvo como diretório de trabalho e o ícone do próprio alvo.
    /// </summary>
    void CriarAtalho(string atalho, string alvo, string argumentos, string descricao);

    /// <summary>Apaga um nome <c>Run\&lt;nome&gt;</c> deste usuário.</summary>
    void ApagarInicioPeloRegistro(string nome);

    /// <summary>
    /// Grava em <c>Uninstall\&lt;chave&gt;</c> deste usuário — como <c>REG_DWORD</c> os valores
    /// que são inteiros.
    /// </summary>
    void GravarDesinstalacao(string chave, IReadOnlyDictionary<string, object> valores);

    /// <summary>
    /// Removes the Uninstall key for this user, including subkeys. A missing key is not an error.
    /// </summary>
    void ApagarDesinstalacao(string chave);

    /// <summary>Abre o programa e segue — o que sucede não espera este processo.</summary>
    void Iniciar(string executavel, string argumentos);

    /// <summary>
    /// Apaga a pasta depois que este processo sair — o executável dele não pode ser apagado de dentro.
    /// </summary>
    void ApagarPastaDepoisDeSair(string pasta);
}
