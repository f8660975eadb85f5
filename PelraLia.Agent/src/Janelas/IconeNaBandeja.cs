/*
 * Runs the program's tray presence as an `ApplicationContext`: the message loop lasts until
 * `ExitThread` is called. The constructor builds the context menu and `NotifyIcon`, and subscribes
 * to two instance signals. Left clicks, balloon clicks, the menu and the panel signal all go
 * through `AbrirPainel`, which keeps at most one `Painel` alive. Exit comes either from the
 * confirmed menu item or from the exit signal. `ExitThreadCore` then tears down the subscriptions,
 * panel, icon and menu before the base loop ends.
 */
using System.Drawing;
using System.Windows.Forms;
using PelraLia.Agent.Instalacao;

namespace PelraLia.Agent.Janelas;

/// <summary>
/// O ícone do Conector na bandeja: o menu com o painel, o teste de impressão,
/// a pasta do registro, o download da versão nova e a saída.
/// </summary>
public sealed class IconeNaBandeja : ApplicationContext
{
    private readonly NotifyIcon _icone;
    private readonly ContextMenuStrip _menu;
    private readonly SynchronizationContext _tela;
    private readonly IServiceProvider _servicos;
    private readonly ConfiguracaoDoAgente _configuracao;
    private readonly Instalador _instalador;
    /// <summary>
    /// Passed unchanged to each new `Painel`.
    /// </summary>
    private readonly bool _instalado;
    /// <summary>
    /// Both subscriptions are disposed in `ExitThreadCore`.
    /// </summary>
    private readonly IDisposable _pedidosDePainel;
    private readonly IDisposable _pedidosDeSaida;
    /// <summary>
    /// Null whenever no panel is open; reset by its `FormClosed` handler.
    /// </summary>
    private Painel? _painel;

    public IconeNaBandeja(
        IServiceProvider servicos,
        ConfiguracaoDoAgente configuracao,
        Instalador instalador,
        bool instalado,
        bool recemInstalado,
        bool abrirPainel)
    {
        _servicos = servicos;
        _configuracao = configuracao;
        _instalador = instalador;
        _instalado = instalado;
        _menu = new ContextMenuStrip();
        // `Current` is null when no WinForms context is installed on this thread yet. The fallback
        // context posts to this thread's message loop, so posted work still runs here.
        _tela = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

        // Disabled, so it only displays the version and cannot be clicked.
        var status = new ToolStripMenuItem("ZaldaNia " + Versao.Numero + " — no ar") { Enabled = false };
        // O painel é a ação principal do menu, e o clique no ícone também o abre.
        var abrir = new ToolStripMenuItem("Abrir o painel", null, (_, _) => AbrirPainel())
        {
            Font = new Font(_menu.Font, FontStyle.Bold),
        };

        _menu.Items.AddRange(new ToolStripItem[]
        {
            status,
            new ToolStripSeparator(),
            abrir,
            new ToolStripMenuItem("Imprimir teste…", null, (_, _) => AbrirPainel(noTeste: true)),
            new ToolStripMenuItem("Abrir a pasta do registro",
                null, (_, _) => Marca.Abrir(_configuracao.PastaDeDados)),
            new ToolStripMenuItem("Baixar a versão mais nova",
                null, (_, _) => Marca.Abrir("https://pelralia.example/conector")),
            new ToolStripMenuItem("Sobre o ZaldaNia", null, (_, _) => Sobre()),
            new ToolStripSeparator(),
            new ToolStripMenuItem("Sair do Conector", null, (_, _) => PerguntarSeSai()),
        });

        _icone = new NotifyIcon
        {
            Icon = Marca.Icone(SystemInformation.SmallIconSize),
            Text = $"ZaldaNia {Versao.Numero} — no ar (porta {configuracao.Porta})",
            ContextMenuStrip = _menu,
            Visible = true,
        };
        // Only the left button opens the panel; a right click shows `_menu` through
        // `ContextMenuStrip`.
        _icone.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) AbrirPainel();
        };
        _icone.BalloonTipClicked += (_, _) => AbrirPainel();

        // Os pedidos de abrir o painel e de sair chegam pelos sinais da instância.
        var instancia = InstanciaDoConector.Para(configuracao);
        // Signal callbacks are not run directly. They are posted through `_tela`, so `AbrirPainel`
        // and `ExitThread` run on the thread that owns the icon and forms.
        _pedidosDePainel = Sinais.Escutar(instancia.AbrirPainel, () => _tela.Post(_ => AbrirPainel(), null));
        _pedidosDeSaida = Sinais.Escutar(instancia.Sair, () => _tela.Post(_ => ExitThread(), null));

        // Shown only right after installation; the 8000 ms timeout may be adjusted by Windows.
        if (recemInstalado)
            _icone.ShowBalloonTip(8000, "ZaldaNia no ar",
                "Ele fica aqui, perto do relógio, e volta sozinho quando você entra no Windows. Clique para abrir o painel.",
                ToolTipIcon.Info);

        // Posted rather than called, so the panel opens after the constructor returns, once the
        // loop processes posted work.
        if (abrirPainel)
            _tela.Post(_ => AbrirPainel(), null);
    }

    /// <summary>
    /// Subscriptions go first, so no new open or exit request can be posted during teardown. The
    /// icon is hidden before disposal so it does not linger in the tray.
    /// </summary>
    protected override void ExitThreadCore()
    {
        _pedidosDePainel.Dispose();
        _pedidosDeSaida.Dispose();
        _painel?.Close();
        _icone.Visible = false;
        _icone.Dispose();
        _menu.Dispose();
        base.ExitThreadCore();
    }

    /// <summary>
    /// Creates a panel only when none exists or the previous one was disposed; otherwise it reuses
    /// the open one. `noTeste` is true only from the "Imprimir teste…" item.
    /// </summary>
    private void AbrirPainel(bool noTeste = false)
    {
        if (_painel is null || _painel.IsDisposed)
        {
            _painel = new Painel(_servicos, _configuracao, _instalador, _instalado);
            // Disposing and clearing on close makes the next call build a fresh panel.
            _painel.FormClosed += (_, _) =>
            {
                _painel?.Dispose();
                _painel = null;
            };
        }
        _painel.Mostrar(noTeste);
    }

    /// <summary>
    /// Shows the version, port, program folder and data folder. The trailing backslash of
    /// `BaseDirectory` is trimmed for display.
    /// </summary>
    private void Sobre()
    {
        MessageBox.Show(
            $"ZaldaNia {Versao.ParaLer}\n\n" +
            "Liga o PelraLia e o Vital ERP, abertos no Chrome, aos dispositivos deste computador — " +
            "a impressora do cupom, a impressora de etiqueta do Vital ERP e, no computador pareado como o hub da loja, o TEF.\n\n" +
            $"No ar em http://127.0.0.1:{_configuracao.Porta}, só para este computador.\n" +
            $"Programa: {AppContext.BaseDirectory.TrimEnd('\\')}\n" +
            $"Registro (para o suporte): {_configuracao.PastaDeDados}\n\n" +
            "Para remover: Configurações do Windows ▸ Aplicativos ▸ Aplicativos instalados ▸ ZaldaNia ▸ Desinstalar.\n\n" +
            "Vital · pelralia.example",
            "Sobre o ZaldaNia", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The default button is No, so pressing Enter does not exit.
    /// </summary>
    private void PerguntarSeSai()
    {
        var resposta = MessageBox.Show(
            "Sair do ZaldaNia?\n\n" +
            "Enquanto ele estiver fora, a Frente de caixa e a etiqueta do Vital ERP não imprimem direto neste computador " +
            "(a impressão pelo navegador continua). Ele volta quando você entrar de novo no Windows, ou pelo menu " +
            "Iniciar ▸ ZaldaNia.",
            "ZaldaNia", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (resposta == DialogResult.Yes) ExitThread();
    }
}
