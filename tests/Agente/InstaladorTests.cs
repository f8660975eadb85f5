/*
 * Drives Instalador against an in-memory system that logs each request as a line, in order, so a
 * test can check the exact sequence of an install, a reinstall from the installed folder and an
 * uninstall. Existe reads the same file set that Copiar, CriarAtalho and ApagarArquivo change, so
 * each step sees what earlier steps did. The uninstall entry passed to the registry is kept so its
 * values can be inspected.
 */
using PelraLia.Agent.Instalacao;
using Xunit;

namespace PelraLia.Tests.Agente;

public sealed class InstaladorTests
{
    /// <summary>
    /// LocalDaInstalacao derives Executavel and Bin from this folder, and the expected log lines
    /// use those properties rather than literal paths.
    /// </summary>
    private static readonly LocalDaInstalacao Local = new("/perfil/PelraLia/Conector");
    private const string Baixado = "/perfil/Downloads/ZaldaNia.exe";

    private readonly SistemaEmMemoria _sistema = new();

    [Fact]
    public async Task InstalaCopiaRegistraEAbreACopiaInstalada()
    {
        // Besides the download, the folder holds a conector.json to be carried along and an older
        // startup shortcut that the install is expected to delete.
        _sistema.Arquivos.UnionWith([Baixado, "/perfil/Downloads/conector.json", "/inicializar/PelraLia - agente do caixa.lnk"]);

        // 42 is the current process id, which the stop request leaves out, as the first log line
        // shows. The callback answers true and the result reports NoAr; in the reinstall test the
        // callback answers false and NoAr is false.
        var resultado = await Instalador().InstalarAsync(Baixado, "1.2.3", 42, _ => Task.FromResult(true), CancellationToken.None);

        Assert.True(resultado.NoAr);
        // The startup shortcut has empty arguments, hence the space at the end of its line, while
        // the Start menu shortcut gets --painel.
        Assert.Equal(new[]
        {
            "parar ZaldaNia,PelraLia.Agent menos 42",
            "apagar /inicializar/PelraLia - agente do caixa.lnk",
            "tirar do Run ZaldaNia",
            $"copiar {Baixado} -> {Local.Executavel}",
            $"tirar marca {Local.Executavel}",
            $"copiar /perfil/Downloads/conector.json -> {Local.Bin}/conector.json",
            $"atalho /inicializar/ZaldaNia.lnk -> {Local.Executavel} ",
            $"atalho /iniciar/ZaldaNia.lnk -> {Local.Executavel} --painel",
            "registrar ZaldaNia",
            $"iniciar {Local.Executavel} --recem-instalado",
        }, _sistema.Feito);

        var valores = _sistema.Desinstalacoes["ZaldaNia"];
        Assert.Equal("1.2.3", valores["DisplayVersion"]);
        Assert.Equal(Local.Bin, valores["InstallLocation"]);
        Assert.Equal($"\"{Local.Executavel}\" --desinstalar", valores["UninstallString"]);
        // Each value is compared as a boxed int 1, so it must be stored as an int for Assert.Equal
        // to match.
        Assert.Equal(1, valores["NoModify"]);
        Assert.Equal(1, valores["NoRepair"]);
    }

    [Fact]
    public async Task ReinstalarDaPastaInstaladaNaoCopiaSobreSiMesmo()
    {
        _sistema.Arquivos.UnionWith([Local.Executavel, $"{Local.Bin}/conector.json"]);

        // The source already is the installed executable, so no copy is expected, yet the
        // installed copy is still started.
        var resultado = await Instalador().InstalarAsync(Local.Executavel, "1.2.3", 42, _ => Task.FromResult(false), CancellationToken.None);

        Assert.False(resultado.NoAr);
        Assert.DoesNotContain(_sistema.Feito, f => f.StartsWith("copiar "));
        Assert.Contains($"iniciar {Local.Executavel} --recem-instalado", _sistema.Feito);
    }

    [Fact]
    public void DesinstalaTiraTudoQueAInstalacaoPos()
    {
        _sistema.Arquivos.UnionWith(["/inicializar/ZaldaNia.lnk", "/iniciar/ZaldaNia.lnk", "/inicializar/PelraLia - agente do caixa.lnk"]);

        // The folder itself is not deleted here; it is only scheduled for deletion after the
        // process exits, as the last logged step.
        Instalador().Desinstalar(42);

        Assert.Equal(new[]
        {
            "parar ZaldaNia,PelraLia.Agent menos 42",
            "tirar do Run ZaldaNia",
            "apagar /inicializar/ZaldaNia.lnk",
            "apagar /inicializar/PelraLia - agente do caixa.lnk",
            "apagar /iniciar/ZaldaNia.lnk",
            "desregistrar ZaldaNia",
            $"apagar depois de sair {Local.Bin}",
        }, _sistema.Feito);
        // All three shortcuts were deleted, the older one included, so nothing is left in the file
        // set.
        Assert.Empty(_sistema.Arquivos);
    }

    private Instalador Instalador() => new(_sistema, Local);

    /// <summary>Um Windows em memória: guarda os arquivos e anota cada pedido na ordem.</summary>
    private sealed class SistemaEmMemoria : ISistemaDaInstalacao
    {
        /// <summary>
        /// Paths are compared without regard to case.
        /// </summary>
        public HashSet<string> Arquivos { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Feito { get; } = [];
        public Dictionary<string, IReadOnlyDictionary<string, object>> Desinstalacoes { get; } = [];

        public string PastaDoMenuIniciar => "/iniciar";
        public string PastaDeInicializar => "/inicializar";

        public IReadOnlyList<string> PararOutros(IReadOnlyList<string> nomes, int processoAtual)
        {
            Feito.Add($"parar {string.Join(',', nomes)} menos {processoAtual}");
            // Reports no process on every call.
            return [];
        }

        public bool Existe(string caminho) => Arquivos.Contains(caminho);

        public void Copiar(string origem, string destino)
        {
            Feito.Add($"copiar {origem} -> {destino}");
            // Adding the destination lets a later Existe find the copy.
            Arquivos.Add(destino);
        }

        public void TirarMarcaDaInternet(string arquivo) => Feito.Add($"tirar marca {arquivo}");

        public void ApagarArquivo(string caminho)
        {
            Feito.Add($"apagar {caminho}");
            Arquivos.Remove(caminho);
        }

        public void CriarAtalho(string atalho, string alvo, string argumentos, string descricao)
        {
            Feito.Add($"atalho {atalho} -> {alvo} {argumentos}");
            // Adding the shortcut lets an uninstall find it through Existe.
            Arquivos.Add(atalho);
        }

        public void ApagarInicioPeloRegistro(string nome) => Feito.Add($"tirar do Run {nome}");

        public void GravarDesinstalacao(string chave, IReadOnlyDictionary<string, object> valores)
        {
            Feito.Add($"registrar {chave}");
            Desinstalacoes[chave] = valores;
        }

        public void ApagarDesinstalacao(string chave) => Feito.Add($"desregistrar {chave}");

        public void Iniciar(string executavel, string argumentos) => Feito.Add($"iniciar {executavel} {argumentos}");

        public void ApagarPastaDepoisDeSair(string pasta) => Feito.Add($"apagar depois de sair {pasta}");
    }
}
