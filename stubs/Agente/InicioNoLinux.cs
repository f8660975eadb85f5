// Stand-in for the Windows start of ZaldaNia (Program.Main and Rodar with the tray icon, the panel and the
// message boxes, all Windows-only). On Linux the Conector runs in the terminal:
//   dotnet run --project PelraLia.Agent -f net10.0 [-- --parear K7QM-3XRA]
// It takes the same single-instance mutex, starts the same host (Program.Construir) and runs until Ctrl+C or
// SIGTERM. --conferir-cifra runs the installer's cipher check and exits with its code. --parear CODIGO pairs
// this computer as the store hub, as the panel's pairing window does, prints the result and goes on running.
using PelraLia.Agent.Hub;
using PelraLia.Agent.Instalacao;
using PelraLia.Agent.Janelas;
using PelraLia.Agent.Tef;

namespace PelraLia.Agent;

public static class InicioNoLinux
{
    /// <summary>Pareia com o código que vem logo depois, no lugar da janela do pareamento.</summary>
    public const string Parear = "--parear";

    public static int Main(string[] args)
    {
        // a conferência da chave é um comando de terminal: não sobe o agente
        if (Modo.Tem(args, ConferenciaDaCifra.Opcao))
        {
            return ConferenciaDaCifra.Executar();
        }

        var configuracao = ConfiguracaoDoAgente.Carregar(AppContext.BaseDirectory);

        // só um agente por pasta de dados; sem painel a abrir, o segundo só avisa e sai
        var instancia = InstanciaDoConector.Para(configuracao);
        using var posse = instancia.Tomar();
        if (posse is null)
        {
            Console.WriteLine($"O ZaldaNia já está no ar neste computador (pasta de dados {configuracao.PastaDeDados}).");
            return 0;
        }

        // "--parear CODIGO" é deste início, não do servidor
        var codigo = CodigoDoPareamento(args, out var doServidor);
        using var app = Program.Construir(configuracao, Modo.ParaOServidor(doServidor));

        try
        {
            app.StartAsync().GetAwaiter().GetResult();
        }
        catch (IOException erro)
        {
            app.Logger.LogError(erro, "a porta {Porta} nao abriu", configuracao.Porta);
            Console.Error.WriteLine(
                $"O ZaldaNia não conseguiu abrir a porta {configuracao.Porta} deste computador.\n\n{erro.Message}\n\n" +
                $"Outro programa pode estar usando a porta. O registro está em {configuracao.PastaDeDados}.");
            return 1;
        }

        app.Logger.LogInformation(
            "agente {Versao} no ar em http://127.0.0.1:{Porta}, origens: {Origens}",
            Versao.ParaLer, configuracao.Porta, string.Join(", ", configuracao.Origens));
        Console.WriteLine(
            $"ZaldaNia {Versao.ParaLer} no ar em http://127.0.0.1:{configuracao.Porta} " +
            $"(registro em {configuracao.PastaDeDados}). Ctrl+C para sair.");

        // O host já tem o tempo de vida do console: Ctrl+C e SIGTERM disparam ApplicationStopping.
        var parada = app.Lifetime.ApplicationStopping;
        if (codigo is not null)
        {
            Console.WriteLine(ParearAsync(app.Services.GetRequiredService<HospedeDoHub>(), codigo, parada)
                .GetAwaiter().GetResult());
        }

        parada.WaitHandle.WaitOne();
        app.Logger.LogInformation("agente saindo a pedido");
        app.StopAsync().GetAwaiter().GetResult();
        return 0;
    }

    /// <summary>O código depois de <see cref="Parear"/> (vazio se não veio nenhum), e o resto dos argumentos.</summary>
    private static string? CodigoDoPareamento(string[] args, out string[] resto)
    {
        var i = Array.FindIndex(args, a => string.Equals(a, Parear, StringComparison.OrdinalIgnoreCase));
        if (i < 0)
        {
            resto = args;
            return null;
        }
        var codigo = i + 1 < args.Length ? args[i + 1] : "";
        resto = [.. args.Take(i), .. args.Skip(i + 2)];
        return codigo;
    }

    /// <summary>O que a janela do pareamento diria ao caixa: o hub como ficou, ou a falha.</summary>
    private static async Task<string> ParearAsync(HospedeDoHub hub, string codigo, CancellationToken parada)
    {
        try
        {
            await hub.ParearAsync(codigo, parada);
            var frase = FrasesDoHub.Descrever(await hub.ResumoAsync());
            return $"Pareado. {frase.Titulo}. {frase.Detalhe}";
        }
        catch (FalhaNoPareamento falha)
        {
            return "O pareamento não foi feito: " + falha.Message;
        }
        catch (Exception ex)
        {
            return parada.IsCancellationRequested
                ? "O pareamento foi interrompido."
                : "O pareamento não terminou: " + ex.Message;
        }
    }
}
