namespace PelraLia.Agent.Instalacao;

/// <summary>
/// A instalação do Conector: o programa no <b>perfil do usuário</b> (sem administrador), iniciar
/// com o Windows, o atalho de sempre e o registro do Windows em "Aplicativos instalados". Fala
/// com o Windows pelo <see cref="ISistemaDaInstalacao"/>.
/// </summary>
public sealed class Instalador
{
    private readonly ISistemaDaInstalacao _sistema;
    private readonly LocalDaInstalacao _local;

    /// <summary>Os processos do Conector que param antes de trocar o executável.</summary>
    public static readonly IReadOnlyList<string> Processos = ["ZaldaNia", "PelraLia.Agent"];

    /// <summary>Atalhos de versões anteriores na pasta Inicializar, apagados ao instalar e ao desinstalar.</summary>
    public static readonly IReadOnlyList<string> AtalhosAntigos = ["PelraLia - agente do caixa.lnk"];

    /// <summary>Como o programa aparece nos atalhos e em "Aplicativos instalados".</summary>
    public const string NomeNoInicio = "ZaldaNia";
    /// <summary>A chave do registro do Windows em "Aplicativos instalados".</summary>
    public const string ChaveDeDesinstalacao = "ZaldaNia";
    /// <summary>A página do Conector.</summary>
    public const string PaginaDoConector = "https://conector.example/conector";

    private const string Descricao = "ZaldaNia — impressão direta do PelraLia e da etiqueta do Vital ERP";

    public Instalador(ISistemaDaInstalacao sistema, LocalDaInstalacao local)
    {
        _sistema = sistema;
        _local = local;
    }

    /// <summary>O atalho no Iniciar do Windows.</summary>
    public string AtalhoNoMenuIniciar => Path.Combine(_sistema.PastaDoMenuIniciar, NomeNoInicio + ".lnk");

    /// <summary>
    /// Whether the program starts with Windows depends only on this shortcut being there. Turning
    /// it off deletes the file.
    /// </summary>
    public string AtalhoDeInicializar => Path.Combine(_sistema.PastaDeInicializar, NomeNoInicio + ".lnk");

    /// <summary>Se o Conector inicia sozinho com o Windows — a existência do atalho decide, sem flag.</summary>
    public bool IniciaComOWindows => _sistema.Existe(AtalhoDeInicializar);

    public void IniciarComOWindows(bool ligado)
    {
        // Creating the shortcut overwrites any existing one, so calling this again with true is
        // harmless.
        if (ligado) _sistema.CriarAtalho(AtalhoDeInicializar, _local.Executavel, "", Descricao);
        else if (_sistema.Existe(AtalhoDeInicializar)) _sistema.ApagarArquivo(AtalhoDeInicializar);
    }

    /// <summary>
    /// Põe o Conector em casa: para o que estava rodando, copia o programa, cria os atalhos e o
    /// registro, abre a cópia instalada e espera ela responder.
    /// </summary>
    public async Task<ResultadoDaInstalacao> InstalarAsync(
        string executavelAtual, string versao, int processoAtual,
        Func<CancellationToken, Task<bool>> responde, CancellationToken cancelamento)
    {
        var passos = new List<string>();

        // Running copies are stopped first, because the executable cannot be overwritten while it
        // is in use.
        foreach (var parado in _sistema.PararOutros(Processos, processoAtual)) passos.Add($"parado o que estava rodando: {parado}");
        foreach (var velho in AtalhosAntigos)
        {
            var caminho = Path.Combine(_sistema.PastaDeInicializar, velho);
            if (_sistema.Existe(caminho)) { _sistema.ApagarArquivo(caminho); passos.Add($"atalho antigo de Inicializar removido: {velho}"); }
        }
        // Removes any Run entry with the same name, so only the Startup shortcut starts the
        // program.
        _sistema.ApagarInicioPeloRegistro(NomeNoInicio);

        // When the program already runs from the install folder, copying onto itself is skipped.
        if (!Modo.MesmoArquivo(executavelAtual, _local.Executavel)) _sistema.Copiar(executavelAtual, _local.Executavel);
        // Baixado pelo navegador, traria a marca de "veio da internet" e a tela SmartScreen a cada abertura.
        _sistema.TirarMarcaDaInternet(_local.Executavel);
        passos.Add($"programa em {_local.Bin}");

        // A null directory, as for a bare file name, falls back to the current folder.
        var configVizinho = Path.Combine(Path.GetDirectoryName(executavelAtual) ?? ".", ConfiguracaoDoAgente.NomeDoArquivo);
        var configLocal = Path.Combine(_local.Bin, ConfiguracaoDoAgente.NomeDoArquivo);
        if (_sistema.Existe(configVizinho) && !Modo.MesmoArquivo(configVizinho, configLocal))
        {
            // O que o usuário já ajustou ao lado do executável vem junto.
            _sistema.Copiar(configVizinho, configLocal);
            passos.Add("conector.json copiado");
        }

        IniciarComOWindows(true);
        passos.Add("inicia com o Windows, para este usuário (pasta Inicializar)");
        _sistema.CriarAtalho(AtalhoNoMenuIniciar, _local.Executavel, Modo.AbrirPainel, Descricao);
        passos.Add("atalho no menu Iniciar");
        // Integer values are written as DWORD. NoModify and NoRepair set to 1 leave only Uninstall
        // in the Windows list.
        _sistema.GravarDesinstalacao(ChaveDeDesinstalacao, new Dictionary<string, object>
        {
            ["DisplayName"] = NomeNoInicio,
            ["DisplayVersion"] = versao,
            ["Publisher"] = "Vital",
            ["URLInfoAbout"] = PaginaDoConector,
            ["DisplayIcon"] = _local.Executavel,
            ["InstallLocation"] = _local.Bin,
            ["UninstallString"] = $"\"{_local.Executavel}\" {Modo.Desinstalar}",
            ["NoModify"] = 1,
            ["NoRepair"] = 1,
        });
        passos.Add("em Aplicativos instalados do Windows, com Desinstalar");

        // The installed copy is started with the RecemInstalado flag. The result only records
        // whether it answered through responde; a timeout does not undo the install.
        _sistema.Iniciar(_local.Executavel, Modo.RecemInstalado);
        var noAr = await responde(cancelamento);
        passos.Add(noAr ? "no ar" : "não respondeu ainda");
        return new ResultadoDaInstalacao(noAr, passos);
    }

    public IReadOnlyList<string> Desinstalar(int processoAtual)
    {
        var passos = new List<string>();
        // Processes are stopped before the folder is removed, so no other copy keeps files locked.
        foreach (var parado in _sistema.PararOutros(Processos, processoAtual)) passos.Add($"parado: {parado}");
        _sistema.ApagarInicioPeloRegistro(NomeNoInicio);
        IniciarComOWindows(false);
        passos.Add("não inicia mais com o Windows");
        foreach (var caminho in AtalhosAntigos.Select(a => Path.Combine(_sistema.PastaDeInicializar, a)).Append(AtalhoNoMenuIniciar))
            if (_sistema.Existe(caminho)) _sistema.ApagarArquivo(caminho);
        passos.Add("atalhos removidos");
        _sistema.ApagarDesinstalacao(ChaveDeDesinstalacao);
        passos.Add("fora de Aplicativos instalados");
        // This process is still running from that folder, so the deletion is handed to another
        // process that runs after this one exits.
        _sistema.ApagarPastaDepoisDeSair(_local.Bin);
        passos.Add($"programa removido de {_local.Bin}");
        return passos;
    }
}
