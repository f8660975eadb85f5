using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PelraLia.Agent.Janelas;

namespace PelraLia.Agent.Instalacao;

/// <summary>
/// A instalação pelo jeito do Windows: pasta, atalhos (COM), registro e processos. Sem conhecer
/// o que o Conector faz — quem diz o que é do Conector é o <see cref="Instalador"/>.
/// </summary>
public sealed class SistemaDoWindows : ISistemaDaInstalacao
{
    /// <summary>O que faz um programa iniciar com o Windows.</summary>
    private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Onde "Aplicativos instalados" lê o publicador e o Desinstalar.</summary>
    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public string PastaDoMenuIniciar => Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    public string PastaDeInicializar => Environment.GetFolderPath(Environment.SpecialFolder.Startup);

    /// <summary>
    /// Signals Sair first, then gives each process 5 seconds to exit before killing it. Processes
    /// in other sessions and this process itself are never touched.
    /// </summary>
    public IReadOnlyList<string> PararOutros(IReadOnlyList<string> nomes, int processoAtual)
    {
        var pedidos = Janelas.Sinais.Avisar(Janelas.Sinais.Sair);
        var sessao = Process.GetCurrentProcess().SessionId;
        var parados = new List<string>();
        foreach (var nome in nomes)
            foreach (var p in Process.GetProcessesByName(nome))
                using (p)
                {
                    // Só os desta sessão.
                    if (p.Id == processoAtual || p.SessionId != sessao) continue;
                    try
                    {
                        // O Conector responde ao sinal saindo; quem não sai a tempo é encerrado.
                        if (!pedidos || !p.WaitForExit(5000))
                        {
                            p.Kill();
                            // Waits up to 10 seconds after the kill so the executable's file is
                            // released before it is copied.
                            p.WaitForExit(10_000);
                        }
                        // The process is recorded even when it exited by itself after the signal.
                        parados.Add($"{nome} (processo {p.Id})");
                    }
                    catch (Exception e) when (e is InvalidOperationException or Win32Exception)
                    {
                        // Já tinha saído ou não pôde ser encerrado.
                    }
                }
        return parados;
    }

    public bool Existe(string caminho) => File.Exists(caminho);

    public void Copiar(string origem, string destino)
    {
        // The destination folder is created first, because File.Copy does not create folders.
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        // O processo recém-parado pode ainda prender o arquivo por um tempo: tenta mais, com pausa.
        for (var tentativa = 1; tentativa <= 10; tentativa++)
        {
            try
            {
                // Tries up to 10 times, 500 ms apart, about 4.5 seconds in total. The last
                // IOException is not caught and reaches the caller.
                File.Copy(origem, destino, true);
                return;
            }
            catch (IOException) when (tentativa < 10)
            {
                Thread.Sleep(500);
            }
        }
    }

    public void TirarMarcaDaInternet(string arquivo)
    {
        // The mark lives in the alternate data stream Zone.Identifier. Deleting a stream that does
        // not exist is not an error.
        try { File.Delete(arquivo + ":Zone.Identifier"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) { }
    }

    public void ApagarArquivo(string caminho) => File.Delete(caminho);

    public void CriarAtalho(string atalho, string alvo, string argumentos, string descricao)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(atalho)!);
        // O WScript.Shell está em todo Windows de mesa, em 32 e 64 bits.
        var tipo = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("o Windows deste computador não tem o WScript.Shell para criar o atalho");
        // Late binding through the ProgID avoids a compile-time reference to the COM library.
        var shell = Activator.CreateInstance(tipo)!;
        var link = tipo.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, [atalho])!;
        var tipoDoAtalho = link.GetType();
        tipoDoAtalho.InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, [alvo]);
        tipoDoAtalho.InvokeMember("Arguments", BindingFlags.SetProperty, null, link, [argumentos]);
        tipoDoAtalho.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, [Path.GetDirectoryName(alvo)!]);
        tipoDoAtalho.InvokeMember("Description", BindingFlags.SetProperty, null, link, [descricao]);
        // ",0" selects the first icon inside the executable.
        tipoDoAtalho.InvokeMember("IconLocation", BindingFlags.SetProperty, null, link, [alvo + ",0"]);
        tipoDoAtalho.InvokeMember("Save", BindingFlags.InvokeMethod, null, link, []);
    }

    public void ApagarInicioPeloRegistro(string nome)
    {
        using var run = Registry.CurrentUser.OpenSubKey(Run, true);
        // A missing Run key gives null and a missing value is ignored, so this never fails for
        // lack of an entry.
        run?.DeleteValue(nome, false);
    }

    public void GravarDesinstalacao(string chave, IReadOnlyDictionary<string, object> valores)
    {
        using var desinstalacao = Registry.CurrentUser.CreateSubKey(Uninstall + @"\" + chave);
        foreach (var (nome, valor) in valores)
            desinstalacao.SetValue(nome, valor, valor is int ? RegistryValueKind.DWord : RegistryValueKind.String);
    }

    public void ApagarDesinstalacao(string chave) =>
        Registry.CurrentUser.DeleteSubKeyTree(Uninstall + @"\" + chave, false);

    public void Iniciar(string executavel, string argumentos)
    {
        var processo = new ProcessStartInfo(executavel, argumentos)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executavel),
        };
        // Disposing the Process object only frees the handle; the started program keeps running.
        using var _ = Process.Start(processo);
    }

    /// <summary>
    /// O Windows não apaga uma pasta que tem o processo do que está na pasta, e o próprio
    /// programa está lá — um comando que segue em outro processo espera ele sair e apaga.
    /// </summary>
    public void ApagarPastaDepoisDeSair(string pasta)
    {
        // Up to 60 rounds. Each round pings twice to wait about 1 second, then tries rmdir, and
        // stops once the folder is gone.
        var tentativas = "for /l %i in (1,1,60) do @(ping 127.0.0.1 -n 2 >nul & " +
            $"rmdir /s /q \"{pasta}\" 2>nul & if not exist \"{pasta}\" exit)";
        // /d skips cmd AutoRun. Working in the temp folder keeps this cmd from holding the folder
        // being deleted.
        var processo = new ProcessStartInfo("cmd.exe", $"/d /c \"{tentativas}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        };
        using var _ = Process.Start(processo);
    }
}
