using System.Net;
using PelraLia.Agent.Balanca;
using PelraLia.Agent.Http;
using PelraLia.Agent.Hub;
using PelraLia.Agent.Instalacao;
using PelraLia.Agent.Impressao;
using PelraLia.Agent.Janelas;
using PelraLia.Agent.Registro;
using PelraLia.Agent.Tef;
using PelraLia.Agent.Trabalhos;
using PelraLia.Hub;
using PelraLia.Hub.Journal;

namespace PelraLia.Agent;

public static class Program
{
#if WINDOWS
    [STAThread]
    public static int Main(string[] args)
    {
        // a conferência da chave a partir do journal é um comando de terminal,
        // não um processo do PDV; não sobe interface nem o agente
        if (Modo.Tem(args, ConferenciaDaCifra.Opcao))
        {
            return ConferenciaDaCifra.Executar();
        }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var local = LocalDaInstalacao.DoUsuario();
        var executavel = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, LocalDaInstalacao.NomeDoExecutavel);
        // The dll sitting next to the exe means a framework-dependent build is running from its
        // output folder. Its absence counts as the installed single-file copy.
        var instalada = !File.Exists(Path.Combine(AppContext.BaseDirectory, "ZaldaNia.dll"));

        var modo = Modo.Decidir(args, executavel, instalada, local);
        return modo switch
        {
            ModoDeExecucao.Instalar => Instalar(executavel, local),
            ModoDeExecucao.Desinstalar => Desinstalar(local),
            _ => Rodar(args, executavel, local)
        };
    }

    private static int Rodar(string[] args, string executavel, LocalDaInstalacao local)
    {
        var configuracao = ConfiguracaoDoAgente.Carregar(AppContext.BaseDirectory);

        // só um agente do usuário; o mesmo usuário que reabre mostra a interface
        // de novo, não sobe outro Kestrel para culminar na porta ocupada
        var instancia = InstanciaDoConector.Para(configuracao);
        // A null ownership means another process of this user already holds the instance. That one
        // is told to open its panel and this one exits with 0.
        using var posse = instancia.Tomar();
        if (posse is null)
        {
            Sinais.Avisar(instancia.AbrirPainel);
            return 0;
        }

        using var app = Construir(configuracao, Modo.ParaOServidor(args));

        try
        {
            // Starting synchronously makes a busy port surface here as IOException, before the
            // tray icon exists.
            app.StartAsync().GetAwaiter().GetResult();
        }
        catch (IOException erro)
        {
            app.Logger.LogError(erro, "a porta {Porta} nao abriu", configuracao.Porta);
            MessageBox.Show(
                $"O ZaldaNia não conseguiu abrir a porta {configuracao.Porta} deste computador.\n\n{erro.Message}\n\n" +
                $"Outro programa pode estar usando a porta. O registro está em {configuracao.PastaDeDados}.",
                "ZaldaNia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        app.Logger.LogInformation(
            "agente {Versao} no ar em http://127.0.0.1:{Porta}, origens: {Origens}",
            Versao.ParaLer, configuracao.Porta, string.Join(", ", configuracao.Origens));

        var servicos = app.Services;
        var icone = new IconeNaBandeja(
            servicos,
            configuracao,
            new Instalador(new SistemaDoWindows(), local),
            Modo.MesmoArquivo(executavel, local.Executavel),
            Modo.Tem(args, Modo.RecemInstalado),
            Modo.Tem(args, Modo.AbrirPainel));

        // ApplicationContext: fechar a última janela não encerra o processo, o
        // ícone da bandeja segura o agente até o usuário escolher Sair
        Application.Run(icone);

        app.Logger.LogInformation("agente saindo a pedido");
        // Reached only after the tray loop ends, so hosted services stop after the UI closes.
        app.StopAsync().GetAwaiter().GetResult();
        return 0;
    }

    private static int Instalar(string executavel, LocalDaInstalacao local)
    {
        var configuracao = ConfiguracaoDoAgente.Carregar(AppContext.BaseDirectory);
        var instalador = new Instalador(new SistemaDoWindows(), local);
        using var janela = new JanelaDaInstalacao(instalador, executavel, configuracao);
        Application.Run(janela);
        // The exit code reports whether the install window finished the install: 0 if it did, 1 if
        // it did not.
        return janela.Instalou ? 0 : 1;
    }

    private static int Desinstalar(LocalDaInstalacao local)
    {
        var confirmou = MessageBox.Show(
            "Remover o ZaldaNia deste computador?\n\n" +
            "A Frente de caixa e a etiqueta do Vital ERP deixam de imprimir direto neste " +
            $"computador (a impressão pelo navegador continua). O registro das impressões fica em {local.Pasta}, para o suporte.",
            "Desinstalar o ZaldaNia",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2);
        if (confirmou != DialogResult.Yes)
        {
            return 0;
        }

        try
        {
            // The current process id is passed along, presumably because this running process
            // cannot remove its own file while it runs.
            new Instalador(new SistemaDoWindows(), local).Desinstalar(Environment.ProcessId);
        }
        catch (Exception erro)
        {
            MessageBox.Show(
                $"Não deu para remover o ZaldaNia: {erro.Message}",
                "ZaldaNia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        MessageBox.Show(
            "O ZaldaNia foi removido deste computador.",
            "ZaldaNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return 0;
    }
#endif

    /// <summary>Monta o host do agente. Os testes passam doublés para a impressão e a balança.</summary>
    public static WebApplication Construir(
        ConfiguracaoDoAgente configuracao,
        string[]? args = null,
        IImpressoras? impressoras = null,
        IBalanca? balanca = null,
        IProvedorDeTef? provedorDeTef = null,
        IChaveDoJournal? chaveDoJournal = null,
        TimeProvider? relogio = null,
        IProtetorDeChave? protetorDoHub = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args ?? [],
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.WebHost.ConfigureKestrel(o =>
        {
            // Binding only to loopback keeps the service unreachable from other machines. The
            // origin guard on top of that limits which pages in the browser may call it.
            o.Listen(IPAddress.Loopback, configuracao.Porta);
            o.Limits.MaxRequestBodySize = 14_046_549L;
        });

        builder.Logging.ClearProviders();
        // Logging goes only to the data folder, which is the folder the error dialogs point the
        // user to.
        builder.Logging.AddProvider(new LogEmArquivo(configuracao.PastaDeDados));

        builder.Services.AddSingleton(configuracao);
#if WINDOWS
        builder.Services.AddSingleton(impressoras ?? new ImpressorasDoWindows());
#else
        builder.Services.AddSingleton(impressoras ?? new ImpressorasEmPasta(configuracao));
#endif
        builder.Services.AddSingleton<RegistroDeTrabalhos>();

        builder.Services.AddSingleton<EscolhaDaBalanca>();
#if WINDOWS
        builder.Services.AddSingleton<IPortasSeriais>(new PortasSeriaisDoWindows());
#else
        builder.Services.AddSingleton<IPortasSeriais>(new PortasSeriaisSimuladas(configuracao));
#endif
        // The factory lets a test double replace the serial scale. The real one is built lazily,
        // on first resolve.
        builder.Services.AddSingleton<IBalanca>(sp => balanca ?? new BalancaSerial(
            sp.GetRequiredService<EscolhaDaBalanca>(),
            sp.GetRequiredService<IPortasSeriais>(),
            relogio));

        builder.Services.AddSingleton(sp => new ModuloTef(configuracao,
            sp.GetRequiredService<ILoggerFactory>(),
            provedorDeTef,
            chaveDoJournal,
            relogio));
        // Registered once as a singleton and exposed as a hosted service through it, so the hub
        // and the host share the same ModuloTef instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ModuloTef>());

        builder.Services.AddSingleton(sp => new HospedeDoHub(configuracao,
            sp.GetRequiredService<ModuloTef>(),
            sp.GetRequiredService<RegistroDeTrabalhos>(),
            sp.GetRequiredService<ILoggerFactory>(),
            relogio,
            protetorDoHub,
            protetorDoHub));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<HospedeDoHub>());

        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
        });

        var app = builder.Build();

        // The origin guard is registered before the routes are mapped, so it runs ahead of every
        // endpoint.
        GuardaDeOrigem.Aplicar(app, new PoliticaDeOrigens(configuracao), configuracao.Porta);
        ApiDoAgente.Mapear(app, configuracao);
        RotasDoHub.Mapear(app);

        return app;
    }
}
