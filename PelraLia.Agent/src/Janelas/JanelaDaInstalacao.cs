using System.Drawing;
using System.Windows.Forms;
using PelraLia.Agent.Instalacao;

namespace PelraLia.Agent.Janelas;

/// <summary>
/// A janela que aparece quando o operador abre o ZaldaNia baixado: instala no perfil do usuário,
/// mostra o que foi feito e fecha.
/// </summary>
public sealed class JanelaDaInstalacao : Form
{
    /// <summary>
    /// How long the install waits for the installed copy to answer on its port.
    /// </summary>
    private static readonly TimeSpan EsperaPelaCopiaInstalada = TimeSpan.FromSeconds(20);

    private readonly Instalador _instalador;
    private readonly string _executavel;
    private readonly ConfiguracaoDoAgente _configuracao;
    private readonly Label _situacao;
    private readonly ProgressBar _andamento;
    private readonly ListBox _passos;
    private readonly Button _fechar;
    private bool _instalando;

    /// <summary>Se a instalação chegou ao fim, tenha a cópia instalada respondido ou não.</summary>
    public bool Instalou { get; private set; }

    public JanelaDaInstalacao(Instalador instalador, string executavel, ConfiguracaoDoAgente configuracao)
    {
        _instalador = instalador;
        _executavel = executavel;
        _configuracao = configuracao;

        _situacao = new Label { Text = "Instalando o ZaldaNia neste computador, para este usuário…", AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(0, 0, 0, 8) };
        _andamento = new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Top, Height = 16, Margin = new Padding(0, 0, 0, 8) };
        _passos = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        _fechar = new Button { Text = "Fechar", AutoSize = true, Enabled = false, Anchor = AnchorStyles.Right, Margin = new Padding(0, 8, 0, 0) };

        SuspendLayout();
        Text = "Instalar o ZaldaNia";
        Icon = Marca.Icone();
        Font = new Font("Segoe UI", 9F);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(480, 300);

        var raiz = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18, 14, 18, 14) };
        raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        raiz.Controls.Add(_situacao, 0, 0);
        raiz.Controls.Add(_andamento, 0, 1);
        raiz.Controls.Add(_passos, 0, 2);
        raiz.Controls.Add(_fechar, 0, 3);
        Controls.Add(raiz);
        ResumeLayout(true);

        _fechar.Click += (_, _) => Close();
        // The window does not close halfway: the program file and the shortcuts would be left
        // half done.
        FormClosing += (_, e) => e.Cancel = _instalando;
        Shown += async (_, _) => await InstalarAsync();
    }

    private async Task InstalarAsync()
    {
        _instalando = true;
        try
        {
            // The install stops processes and retries the copy with pauses, so it runs on the pool
            // and the window keeps painting.
            var resultado = await Task.Run(() => _instalador.InstalarAsync(
                _executavel, Versao.Numero, Environment.ProcessId, RespondeAsync, CancellationToken.None));
            foreach (var passo in resultado.Passos) _passos.Items.Add(passo);
            Instalou = true;
            _situacao.Text = resultado.NoAr
                ? "Pronto: o ZaldaNia está instalado e no ar, perto do relógio. Esta janela pode ser fechada."
                : $"O ZaldaNia foi instalado, mas ainda não respondeu na porta {_configuracao.Porta}. Ele deve aparecer perto do relógio em instantes.";
            _situacao.ForeColor = resultado.NoAr ? Marca.Verde : Color.FromArgb(160, 90, 0);
        }
        catch (Exception ex)
        {
            _situacao.Text = "Não deu para instalar o ZaldaNia: " + ex.Message;
            _situacao.ForeColor = Color.FromArgb(170, 30, 30);
        }
        finally
        {
            _instalando = false;
            _andamento.Style = ProgressBarStyle.Blocks;
            _andamento.Value = Instalou ? _andamento.Maximum : 0;
            _fechar.Enabled = true;
            AcceptButton = _fechar;
            _fechar.Focus();
        }
    }

    /// <summary>
    /// Asks the installed copy for its status on 127.0.0.1 every half second until it answers or
    /// the wait runs out.
    /// </summary>
    private async Task<bool> RespondeAsync(CancellationToken cancelamento)
    {
        using var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var endereco = $"http://127.0.0.1:{_configuracao.Porta}/v1/status";
        var limite = DateTime.UtcNow + EsperaPelaCopiaInstalada;
        while (DateTime.UtcNow < limite)
        {
            try
            {
                using var resposta = await cliente.GetAsync(endereco, cancelamento);
                if (resposta.IsSuccessStatusCode) return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancelamento.IsCancellationRequested)
            {
                // Not listening yet.
            }
            await Task.Delay(500, cancelamento);
        }
        return false;
    }
}
