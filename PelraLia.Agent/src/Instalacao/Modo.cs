namespace PelraLia.Agent.Instalacao;

/// <summary>Como esta execução deve se comportar.</summary>
public enum ModoDeExecucao
{
    /// <summary>Instala e passa a rodar da pasta definitiva (programa + ícone na bandeja).</summary>
    Instalar,
    /// <summary>Roda onde está, sem copiar nem instalar.</summary>
    Rodar,
    /// <summary>Para o que estiver rodando, remove o programa e sai.</summary>
    Desinstalar,
}

/// <summary>
/// Command-line flags and the choice of what this run should do.
/// </summary>
public static class Modo
{
    /// <summary>Roda onde está, sem instalar nada.</summary>
    public const string RodarAqui = "--rodar-aqui";

    /// <summary>Pede a instalação explicitamente.</summary>
    public const string Instalar = "--instalar";

    /// <summary>Para o que estiver rodando, remove tudo o que a instalação colocou e fecha.</summary>
    public const string Desinstalar = "--desinstalar";

    /// <summary>Marca a execução que a instalação acabou de abrir.</summary>
    public const string RecemInstalado = "--recem-instalado";

    /// <summary>Abre o painel; é o que o atalho do menu Iniciar passa.</summary>
    public const string AbrirPainel = "--painel";

    /// <summary>
    /// Order matters: uninstall wins over everything, then a non-single-file build or --rodar-aqui,
    /// then an explicit --instalar. With no flags, the program runs in place only when it already
    /// is the installed executable; otherwise it installs.
    /// </summary>
    public static ModoDeExecucao Decidir(
        IReadOnlyCollection<string> args, string executavelAtual, bool arquivoUnico,
        LocalDaInstalacao local)
    {
        if (Tem(args, Desinstalar)) return ModoDeExecucao.Desinstalar;
        if (!arquivoUnico || Tem(args, RodarAqui)) return ModoDeExecucao.Rodar;
        if (Tem(args, Instalar)) return ModoDeExecucao.Instalar;
        return MesmoArquivo(executavelAtual, local.Executavel) ? ModoDeExecucao.Rodar : ModoDeExecucao.Instalar;
    }

    /// <summary>
    /// Flags are compared without regard to case, so "--INSTALAR" counts.
    /// </summary>
    public static bool Tem(IEnumerable<string> args, string opcao) =>
        args.Contains(opcao, StringComparer.OrdinalIgnoreCase);

    /// <summary>As opções da instalação são nossas; o que sobra é do servidor.</summary>
    public static string[] ParaOServidor(IEnumerable<string> args)
    {
        // Drops every installer flag, so "--painel --port 5" passes on only "--port 5".
        return args.Where(a => !Todos.Contains(a, StringComparer.OrdinalIgnoreCase)).ToArray();
    }

    private static readonly string[] Todos =
        [RodarAqui, Instalar, Desinstalar, RecemInstalado, AbrirPainel];

    /// <summary>Compara os caminhos completos, sem diferença entre maiúsculas e minúsculas.</summary>
    public static bool MesmoArquivo(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
