/*
 * Builds the window that lists this computer's printers, prints a test receipt, configures and
 * tries a serial scale, shows the store hub status and lists recent print jobs. The constructor
 * takes its services from the container, creates the controls, stacks them one per row in a
 * single-column table, and wires the events. When the window is shown it loads jobs, fills the
 * scale fields, starts a 1.5-second timer and reads the hub and then the printers. Each timer tick
 * refreshes the job list and rereads the hub, and the job refresh also rewrites the result of the
 * last test sent from this window. Scale changes go through the shared scale choice and then
 * rebuild the scale fields from what was actually stored.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using PelraLia.Agent.Balanca;
using PelraLia.Agent.Impressao;
using PelraLia.Agent.Instalacao;
using PelraLia.Agent.Trabalhos;

namespace PelraLia.Agent.Janelas;

/// <summary>
/// O que aparece quando o operador dá dois cliques no ícone: as impressoras deste computador, o
/// teste e as últimas impressões. Fica no ícone da bandeja, mas é uma janela comum — abre e
/// fecha.
/// </summary>
public sealed class Painel : Form
{
    /// <summary>
    /// Wait passed to the scale read in PesarAsync: 3000 ms, with no cancellation token alongside
    /// it.
    /// </summary>
    private static readonly TimeSpan EsperaDoTesteDaBalanca = TimeSpan.FromMilliseconds(3000);
    /// <summary>
    /// Document name given to test jobs; AtualizarTrabalhos matches jobs against it to show an
    /// accented label in the list instead.
    /// </summary>
    private const string DocumentoDoTeste = "Teste de impressao";

    private readonly IImpressoras _impressoras;
    private readonly RegistroDeTrabalhos _registro;
    private readonly ConfiguracaoDoAgente _configuracao;
    private readonly Instalador _instalador;

    private readonly ListView _listaDeImpressoras;
    private readonly ListView _listaDeTrabalhos;
    private readonly Button _atualizar;
    private readonly RadioButton _papel80;
    private readonly RadioButton _papel58;
    private readonly Button _imprimirTeste;
    private readonly Label _resultadoDoTeste;
    private readonly CheckBox _iniciarComOWindows;
    private readonly System.Windows.Forms.Timer _relogio;
    /// <summary>
    /// Labels registered through Quebravel; AjustarQuebras resets their maximum width on every
    /// resize so they wrap instead of being cut.
    /// </summary>
    private readonly List<Label> _quebraveis = [];

    private readonly IBalanca _balanca;
    private readonly EscolhaDaBalanca _escolhaDaBalanca;
    private readonly IPortasSeriais _portas;
    private readonly ComboBox _portaDaBalanca;
    private readonly ComboBox _protocoloDaBalanca;
    private readonly ComboBox _velocidadeDaBalanca;
    private readonly ComboBox _casasDaBalanca;
    private readonly Button _usarBalanca;
    private readonly Button _tirarBalanca;
    private readonly Button _pesar;
    private readonly Label _situacaoDaBalanca;
    private readonly Label _resultadoDaPesagem;

    /// <summary>
    /// Null when no HospedeDoHub is registered; then the hub rows are never added and the hub
    /// methods return at once.
    /// </summary>
    private readonly Hub.HospedeDoHub? _hub;
    private readonly Label _tituloDoHub;
    private readonly Label _detalheDoHub;
    private readonly Button _parear;
    /// <summary>
    /// Set only when the pairing dialog ends with OK, and then put in front of the hub detail on
    /// every later refresh.
    /// </summary>
    private string? _mensagemDoPareamento;
    /// <summary>
    /// Guards against overlapping hub reads, since the timer and the pairing dialog both start
    /// AtualizarHubAsync; a call made while a read is running returns at once.
    /// </summary>
    private bool _lendoOHub;
    /// <summary>
    /// Id of the last test job sent from here; AtualizarTrabalhos looks it up again so the result
    /// text follows the job's later state.
    /// </summary>
    private string? _ultimoTeste;

    public Painel(IServiceProvider servicos, ConfiguracaoDoAgente configuracao, Instalador instalador, bool instalado)
    {
        _impressoras = servicos.GetRequiredService<IImpressoras>();
        _registro = servicos.GetRequiredService<RegistroDeTrabalhos>();
        _balanca = servicos.GetRequiredService<IBalanca>();
        _escolhaDaBalanca = servicos.GetRequiredService<EscolhaDaBalanca>();
        _portas = servicos.GetRequiredService<IPortasSeriais>();
        // GetService rather than GetRequiredService, so a missing hub leaves _hub null instead of
        // throwing.
        _hub = servicos.GetService<Hub.HospedeDoHub>();
        _configuracao = configuracao;
        _instalador = instalador;

        // The second value of each pair is that column's share of the list width; each list's
        // shares add up to 1.0 (0.42 + 0.26 + 0.32 and 0.11 + 0.24 + 0.23 + 0.42).
        _listaDeImpressoras = Lista(("Impressora", 0.42f), ("Situação", 0.26f), ("Observação", 0.32f));
        _listaDeTrabalhos = Lista(("Quando", 0.11f), ("Documento", 0.24f), ("Impressora", 0.23f), ("Situação", 0.42f));
        _atualizar = new Button { Text = "Atualizar", AutoSize = true };
        _papel80 = new RadioButton { Text = "80 mm", AutoSize = true, Checked = true };
        _papel58 = new RadioButton { Text = "58 mm", AutoSize = true };
        _imprimirTeste = new Button { Text = "Imprimir teste", AutoSize = true };
        _resultadoDoTeste = Texto("Escolha a impressora na lista e o papel do rolo. O teste não é nota fiscal.");
        _iniciarComOWindows = new CheckBox { Text = "Iniciar o Conector quando este usuário entrar no Windows", AutoSize = true };
        // Refresh period for the job list and the hub: 1500 ms.
        _relogio = new System.Windows.Forms.Timer { Interval = 1500 };

        // Only the port box allows typing, so a port missing from the list can still be entered;
        // the other boxes accept only their listed items.
        _portaDaBalanca = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 120, Margin = new Padding(0, 4, 8, 0) };
        _protocoloDaBalanca = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170, Margin = new Padding(0, 4, 8, 0) };
        _velocidadeDaBalanca = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Margin = new Padding(0, 4, 8, 0) };
        _casasDaBalanca = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 60, Margin = new Padding(0, 4, 16, 0) };
        _usarBalanca = new Button { Text = "Usar esta balança", AutoSize = true, Margin = new Padding(0, 2, 8, 0) };
        _tirarBalanca = new Button { Text = "Tirar a balança", AutoSize = true, Margin = new Padding(0, 2, 8, 0) };
        _pesar = new Button { Text = "Pesar agora", AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
        _situacaoDaBalanca = new Label { AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
        _resultadoDaPesagem = Texto("");

        _tituloDoHub = new Label { AutoSize = true, Margin = new Padding(0, 2, 0, 0) };
        _detalheDoHub = Texto("");
        _parear = new Button { Text = "Tornar este computador o hub da loja", AutoSize = true, Visible = false };

        SuspendLayout();
        Text = "ZaldaNia";
        Icon = Marca.Icone();
        Font = new Font("Segoe UI", 9F);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(680, 620);
        ClientSize = new Size(760, 740);

        var raiz = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(18, 14, 18, 14) };
        raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each call adds a new row style and places the control in that new row, so the call order
        // below is the visual order from top to bottom.
        void adicionar(Control c, SizeType tipo = SizeType.AutoSize, float altura = 0) { raiz.RowStyles.Add(new RowStyle(tipo, altura)); raiz.Controls.Add(c, 0, raiz.RowStyles.Count - 1); }

        adicionar(Cabecalho());
        // The hub section exists only when the hub service was resolved.
        if (_hub is not null)
        {
            adicionar(TituloComBotao("Hub da loja", _parear));
            adicionar(_tituloDoHub);
            adicionar(Quebravel(_detalheDoHub));
        }
        adicionar(TituloComBotao("Impressoras deste computador", _atualizar));
        // The two lists are the only percent rows (45 and 55), so they split whatever height the
        // auto-sized rows leave.
        adicionar(_listaDeImpressoras, SizeType.Percent, 45);
        adicionar(LinhaDoTeste());
        adicionar(Quebravel(_resultadoDoTeste));
        adicionar(Titulo("Balança deste computador"));
        adicionar(_situacaoDaBalanca);
        adicionar(LinhaDaBalanca());
        adicionar(BotoesDaBalanca());
        adicionar(Quebravel(_resultadoDaPesagem));
        adicionar(Titulo("Últimas impressões"));
        adicionar(_listaDeTrabalhos, SizeType.Percent, 55);
        adicionar(Rodape(instalado));
        Controls.Add(raiz);
        ResumeLayout(true);

        _atualizar.Click += async (_, _) => await AtualizarImpressorasAsync();
        _imprimirTeste.Click += async (_, _) => await ImprimirTesteAsync();
        _usarBalanca.Click += (_, _) => GuardarABalanca();
        _tirarBalanca.Click += (_, _) => TirarABalanca();
        _pesar.Click += async (_, _) => await PesarAsync();
        _parear.Click += (_, _) => AbrirOPareamento();
        // Each tick redraws the jobs first; the hub read that follows returns at once if the
        // previous one has not finished.
        _relogio.Tick += async (_, _) =>
        {
            AtualizarTrabalhos();
            await AtualizarHubAsync();
        };
        // Wrap widths depend on the table's width, so they are recomputed on every resize.
        Resize += (_, _) => AjustarQuebras(raiz);
        // Runs in this order: jobs, scale fields, timer start, then the hub read is awaited before
        // the printer read.
        Shown += async (_, _) =>
        {
            AtualizarTrabalhos();
            MontarABalanca();
            _relogio.Start();
            await AtualizarHubAsync();
            await AtualizarImpressorasAsync();
        };
        // Stops the timer when the window closes, so no further refreshes are started.
        FormClosed += (_, _) => _relogio.Stop();
    }

    /// <summary>Mostra a janela (ou a traz à frente, se já estiver aberta). No teste, o botão do teste já vem escolhido.</summary>
    public void Mostrar(bool noTeste = false)
    {
        // A minimized window is restored first, otherwise Show and Activate would leave it
        // minimized.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
        if (noTeste) _imprimirTeste.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not among the form's controls, so it is disposed here.
        if (disposing) _relogio.Dispose();
        base.Dispose(disposing);
    }

    private Control Cabecalho()
    {
        var linha = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, Margin = new Padding(0, 0, 0, 10) };
        linha.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        linha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The icon is disposed when the method ends; ToBitmap makes a separate bitmap, which the
        // picture box keeps.
        using var icone = Marca.Icone(new Size(48, 48));
        var figura = new PictureBox { Image = icone.ToBitmap(), SizeMode = PictureBoxSizeMode.StretchImage, Size = new Size(44, 44), Margin = new Padding(0, 2, 12, 0) };
        linha.Controls.Add(figura, 0, 0);
        // The picture spans the three text rows on the right: name, listening address and version.
        linha.SetRowSpan(figura, 3);
        linha.Controls.Add(new Label { Text = "ZaldaNia", AutoSize = true, Font = new Font(Font.FontFamily, 14, FontStyle.Bold), Margin = new Padding(0) }, 1, 0);
        // Shows the loopback address and the port the agent's configuration says it listens on.
        linha.Controls.Add(new Label { Text = $"● No ar neste computador, em 127.0.0.1:{_configuracao.Porta}", AutoSize = true, ForeColor = Marca.Verde, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 2, 0, 0) }, 1, 1);
        linha.Controls.Add(new Label { Text = "Versão " + Versao.ParaLer + " · computador " + Environment.MachineName, AutoSize = true, ForeColor = Marca.Apagado, Margin = new Padding(0, 2, 0, 0) }, 1, 2);
        return linha;
    }

    private Control LinhaDoTeste()
    {
        var linha = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        linha.Controls.Add(new Label { Text = "Papel do rolo:", AutoSize = true, Margin = new Padding(0, 7, 6, 0) });
        _papel80.Margin = new Padding(0, 5, 6, 0);
        _papel58.Margin = new Padding(0, 5, 18, 0);
        linha.Controls.AddRange([_papel80, _papel58, _imprimirTeste]);
        return linha;
    }

    private Control LinhaDaBalanca()
    {
        var linha = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
        linha.Controls.Add(new Label { Text = "Porta:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
        linha.Controls.Add(_portaDaBalanca);
        linha.Controls.Add(new Label { Text = "Protocolo:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
        linha.Controls.Add(_protocoloDaBalanca);
        linha.Controls.Add(new Label { Text = "Velocidade:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
        linha.Controls.Add(_velocidadeDaBalanca);
        linha.Controls.Add(new Label { Text = "Casas:", AutoSize = true, Margin = new Padding(0, 8, 6, 0) });
        linha.Controls.Add(_casasDaBalanca);
        return linha;
    }

    private Control BotoesDaBalanca()
    {
        var linha = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 4, 0, 0) };
        linha.Controls.AddRange([_usarBalanca, _tirarBalanca, _pesar]);
        return linha;
    }

    /// <summary>
    /// Monta os campos pelo que a balança guardada pede, de propósito e não pela caixa: a balança
    /// é pareada uma vez e fica neste computador inteiro, e assim outro caixa vê o que está certo
    /// em vez de ter que adivinhar.
    /// </summary>
    private void MontarABalanca()
    {
        // The fixed choices are filled only on the first call; later calls after saving or
        // removing only reselect values.
        if (_protocoloDaBalanca.Items.Count == 0)
        {
            foreach (var protocolo in ProtocolosDaBalanca.Nomes) _protocoloDaBalanca.Items.Add(new Protocolo(protocolo));
            foreach (var velocidade in ConfiguracaoDaBalanca.Velocidades) _velocidadeDaBalanca.Items.Add(velocidade);
            foreach (var casas in new[] { 0, 1, 2, 3 }) _casasDaBalanca.Items.Add(casas);
        }

        var atual = _escolhaDaBalanca.Atual;
        var portas = _portas.Listar().ToList();
        // Keeps the stored port visible even when it is not listed now: stored COM7 with listed
        // COM3 gives COM7, COM3; the match ignores case.
        if (atual is not null && !portas.Contains(atual.Porta, StringComparer.OrdinalIgnoreCase)) portas.Insert(0, atual.Porta);
        // Text typed by the operator, captured before the list is rebuilt so it can be restored
        // when no scale is stored.
        var digitado = _portaDaBalanca.Text;
        _portaDaBalanca.Items.Clear();
        foreach (var porta in portas) _portaDaBalanca.Items.Add(porta);
        // Port text by precedence: stored port, else typed text, else the first listed port, else
        // empty.
        _portaDaBalanca.Text = atual?.Porta ?? (digitado.Length > 0 ? digitado : portas.FirstOrDefault() ?? "");
        // IndexOf gives -1 for a stored protocol name not in the list; Math.Max turns that into
        // the first entry. With no stored scale the default protocol constant is looked up.
        _protocoloDaBalanca.SelectedIndex = Math.Max(0, ProtocolosDaBalanca.Nomes.ToList().IndexOf(atual?.Protocolo ?? ProtocolosDaBalanca.Toledo));
        // With no stored scale the defaults are 9600 and 3 decimal places, the same ones DosCombos
        // falls back to.
        _velocidadeDaBalanca.SelectedItem = atual?.Velocidade ?? 9600;
        _casasDaBalanca.SelectedItem = atual?.CasasDecimais ?? 3;

        // Filled circle and green when a scale is stored, hollow circle and grey otherwise.
        _situacaoDaBalanca.Text = (atual is null ? "○ " : "● ") + Marca.FraseDaBalanca(atual, _escolhaDaBalanca.Problema);
        _situacaoDaBalanca.ForeColor = atual is null ? Marca.Apagado : Marca.Verde;
        _situacaoDaBalanca.Font = new Font(Font, FontStyle.Bold);
        // Removing and weighing only make sense once a scale is stored.
        _tirarBalanca.Enabled = atual is not null;
        _pesar.Enabled = atual is not null;
        // The hint is written only when there are no ports and no stored scale; otherwise the
        // previous result text stays.
        if (portas.Count == 0 && atual is null) _resultadoDaPesagem.Text = "Este computador não tem porta serial à vista. Ligue a balança (ou o conversor USB-serial) e abra o painel de novo.";
    }

    /// <summary>
    /// Builds the proposed scale from the boxes, with the same defaults as MontarABalanca for empty
    /// selections; returns null and writes the reason when the proposal reports a problem.
    /// </summary>
    private ConfiguracaoDaBalanca? DosCombos()
    {
        var proposta = new ConfiguracaoDaBalanca(
            _portaDaBalanca.Text.Trim(),
            ((Protocolo?)_protocoloDaBalanca.SelectedItem)?.Nome ?? ProtocolosDaBalanca.Toledo,
            (int?)_velocidadeDaBalanca.SelectedItem ?? 9600,
            (int?)_casasDaBalanca.SelectedItem ?? 3);
        // A non-null problem text rejects the proposal; null accepts it as is.
        if (proposta.Problema() is not { } problema) return proposta;
        _resultadoDaPesagem.Text = "Não deu para usar esta balança: " + problema + ".";
        return null;
    }

    private void GuardarABalanca()
    {
        // An invalid proposal stops here; DosCombos has already written why.
        if (DosCombos() is not { } proposta) return;
        try
        {
            _escolhaDaBalanca.Guardar(proposta);
            _resultadoDaPesagem.Text = "Balança guardada neste computador. Clique em Pesar agora para conferir antes de usar na conferência do Vital ERP.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types are handled; any other leaves the click handler
            // uncaught.
            _resultadoDaPesagem.Text = "Não deu para guardar a balança: " + ex.Message;
        }
        // Rebuilt on success and on failure, so the fields show what is actually stored rather
        // than what was typed.
        MontarABalanca();
    }

    private void TirarABalanca()
    {
        try
        {
            // Storing null clears the scale choice for this computer.
            _escolhaDaBalanca.Guardar(null);
            // The text tells the operator that, with no scale, the weight goes back to being
            // typed.
            _resultadoDaPesagem.Text = "A balança saiu deste computador: na conferência do Vital ERP o peso volta a ser digitado.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are handled here.
            _resultadoDaPesagem.Text = "Não deu para tirar a balança: " + ex.Message;
        }
        MontarABalanca();
    }

    private async Task PesarAsync()
    {
        // Weighs with the stored scale, not the boxes, so unsaved changes in the fields are not
        // what gets tested.
        if (_escolhaDaBalanca.Atual is not { } balanca)
        {
            _resultadoDaPesagem.Text = "Clique em Usar esta balança antes de pesar.";
            return;
        }
        // Disabled during the read so a second click cannot start another request.
        _pesar.Enabled = false;
        _resultadoDaPesagem.Text = "Pedindo o peso à balança da " + balanca.Porta + "…";
        try
        {
            var pesagem = await _balanca.PesarAsync(EsperaDoTesteDaBalanca, CancellationToken.None);
            // The reading is turned into a sentence using the stored scale, whose settings go with
            // the weight.
            _resultadoDaPesagem.Text = Marca.FraseDaPesagem(pesagem, balanca);
        }
        catch (FalhaDaBalanca ex)
        {
            // Scale failures and any other exception produce the same message.
            _resultadoDaPesagem.Text = "A balança não pesou: " + ex.Message;
        }
        catch (Exception ex)
        {
            _resultadoDaPesagem.Text = "A balança não pesou: " + ex.Message;
        }
        finally
        {
            // Re-enabled only if a scale is still stored, since it may have been removed while the
            // read was running.
            _pesar.Enabled = _escolhaDaBalanca.Atual is not null;
        }
    }

    private Control Rodape(bool instalado)
    {
        var rodape = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 1, Margin = new Padding(0, 10, 0, 0) };
        rodape.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // The check box starts from the installer's current state.
        _iniciarComOWindows.Checked = _instalador.IniciaComOWindows;
        // Startup with the system can be changed only in the installed copy; otherwise the box is
        // disabled and its text says so.
        _iniciarComOWindows.Enabled = instalado;
        if (!instalado) _iniciarComOWindows.Text += " (só na cópia instalada)";
        // The handler is attached after setting Checked, so the initial value does not call the
        // installer; every later change calls it right away.
        _iniciarComOWindows.CheckedChanged += (_, _) => _instalador.IniciarComOWindows(_iniciarComOWindows.Checked);
        rodape.Controls.Add(_iniciarComOWindows);
        // The help text ends with the origins the agent answers, built by Origens.
        rodape.Controls.Add(Quebravel(Texto("A impressora de cada caixa se escolhe na Frente de caixa, em ações ▸ Impressora deste caixa; a da etiqueta, no Vital ERP, na hora de imprimir. A balança é o contrário: ela é deste computador, e a porta, o protocolo e a velocidade se escolhem aqui — o Vital ERP só pergunta o peso. Aqui você confere o que este computador enxerga, imprime um teste de cupom e pesa uma vez. O Conector só atende a este computador, para " + Origens(_configuracao) + ".")));

        var embaixo = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, Margin = new Padding(0, 8, 0, 0) };
        embaixo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        embaixo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var links = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0) };
        // Opens the agent's data folder from the configuration.
        links.Controls.Add(Link("Abrir a pasta do registro", () => Marca.Abrir(_configuracao.PastaDeDados)));
        links.Controls.Add(Link("Baixar a versão mais nova", () => Marca.Abrir("https://downloads.example/conector")));
        embaixo.Controls.Add(links, 0, 0);
        var fechar = new Button { Text = "Fechar", AutoSize = true, DialogResult = DialogResult.Cancel };
        fechar.Click += (_, _) => Close();
        // As the form's CancelButton, the Escape key also closes the window.
        CancelButton = fechar;
        embaixo.Controls.Add(fechar, 1, 0);
        rodape.Controls.Add(embaixo);
        return rodape;
    }

    /// <summary>Lê o hub de novo e pinta o que dá para dizer dele nesta máquina, com a palavra do diagnóstico e o que falta se algo desceu.</summary>
    private async Task AtualizarHubAsync()
    {
        // Skipped when there is no hub or a read is already running.
        if (_hub is null || _lendoOHub) return;
        _lendoOHub = true;
        try
        {
            // ResumoAsync runs on the thread pool; the await returns to the UI thread, where the
            // labels are updated.
            var resumo = await Task.Run(_hub.ResumoAsync);
            // The window may have been closed and disposed while the summary was being read.
            if (IsDisposed) return;
            var frase = FrasesDoHub.Descrever(resumo);
            // Filled circle and green for a good state, hollow circle and an amber colour
            // otherwise.
            _tituloDoHub.Text = (frase.Bom ? "● " : "○ ") + frase.Titulo;
            _tituloDoHub.ForeColor = frase.Bom ? Marca.Verde : Color.FromArgb(160, 90, 0);
            // The bold font is created only the first time, not on every tick.
            if (!_tituloDoHub.Font.Bold) _tituloDoHub.Font = new Font(Font, FontStyle.Bold);
            // A pairing message, once received, is kept in front of each new detail.
            _detalheDoHub.Text = _mensagemDoPareamento is null ? frase.Detalhe : _mensagemDoPareamento + " " + frase.Detalhe;
            // The pairing button appears only when the summary says pairing is possible.
            _parear.Visible = resumo.PodeParear;
        }
        catch (Exception ex)
        {
            // On failure only the detail changes; the title keeps its previous value.
            _detalheDoHub.Text = "Não deu para ler o hub da loja: " + ex.Message;
        }
        finally
        {
            _lendoOHub = false;
        }
    }

    /// <summary>Pareia este computador com o servidor depois de confirmar que ele é mesmo o servidor da loja. Ao voltar, lê o hub de novo com o que mudou.</summary>
    private void AbrirOPareamento()
    {
        if (_hub is null) return;
        using var janela = new JanelaDoPareamento(_hub);
        // The message is kept only when the dialog ends with OK; the hub is reread in either case.
        if (janela.ShowDialog(this) == DialogResult.OK) _mensagemDoPareamento = janela.Mensagem;
        // Started without waiting; the result of the task is discarded.
        _ = AtualizarHubAsync();
    }

    private async Task AtualizarImpressorasAsync()
    {
        // Disabled while reading so a rebuild cannot overlap another one.
        _atualizar.Enabled = false;
        // A impressora que está selecionada na lista, antes de a lista ser refeita: senão a
        // seleção cai toda vez que o painel reabre. Sem nada selecionado — o estado de fábrica —
        // vale o que o computador está de fato imprimindo, para a explicação não pôr na cara do
        // operador uma impressora que ele não escolheu.
        var escolhida = (_listaDeImpressoras.SelectedItems.Count > 0
            ? ((ImpressoraLocal?)_listaDeImpressoras.SelectedItems[0].Tag)?.Nome
            : null) ?? _registro.Recentes(1).FirstOrDefault()?.Impressora;
        try
        {
            // Listar runs off the UI thread; the list is rebuilt after the await, back on it.
            var encontradas = await Task.Run(_impressoras.Listar);
            _listaDeImpressoras.BeginUpdate();
            _listaDeImpressoras.Items.Clear();
            foreach (var impressora in encontradas)
            {
                // The Windows default printer gets a suffix, and printers that cannot receive now
                // are greyed out; the row's Tag keeps the printer for later reads.
                var linha = new ListViewItem([
                    impressora.Padrao ? $"{impressora.Nome} (padrão do Windows)" : impressora.Nome,
                    Marca.Situacao(impressora),
                    impressora.Detalhe ?? ""])
                {
                    Tag = impressora,
                    ForeColor = impressora.RecebeAgora ? ForeColor : Marca.Apagado,
                };
                _listaDeImpressoras.Items.Add(linha);
            }
            // Reselects the remembered printer by name, ignoring case; failing that, the default
            // printer; failing both, nothing is selected.
            var aEscolher = _listaDeImpressoras.Items.Cast<ListViewItem>()
                .FirstOrDefault(it => string.Equals(((ImpressoraLocal)it.Tag!).Nome, escolhida, StringComparison.OrdinalIgnoreCase))
                ?? _listaDeImpressoras.Items.Cast<ListViewItem>().FirstOrDefault(it => ((ImpressoraLocal)it.Tag!).Padrao);
            if (aEscolher is not null) aEscolher.Selected = true;
            _listaDeImpressoras.EndUpdate();
            // An empty result replaces the test hint with installation guidance.
            if (encontradas.Count == 0) _resultadoDoTeste.Text = "O Windows deste computador não tem impressora instalada. Instale a térmica com o driver do fabricante e clique em Atualizar.";
        }
        catch (Exception ex)
        {
            _resultadoDoTeste.Text = "Não deu para ler as impressoras do Windows: " + ex.Message;
        }
        finally
        {
            _atualizar.Enabled = true;
        }
    }

    /// <summary>As origens a que o Conector atende, numa frase só.</summary>
    internal static string Origens(ConfiguracaoDoAgente configuracao)
    {
        var origens = configuracao.Origens.Select(o => o.Replace("https://", "")).ToList();
        var pedaco = origens.Count <= 1 ? string.Join("", origens) : string.Join(", ", origens.Take(origens.Count - 1)) + " e " + origens[^1];
        // When local origins are allowed, pages on this computer are added to the end.
        return configuracao.PermitirOrigensLocais ? pedaco + ", e páginas deste computador" : pedaco;
    }

    private async Task ImprimirTesteAsync()
    {
        // The printer comes only from the list selection.
        if (_listaDeImpressoras.SelectedItems.Count == 0)
        {
            _resultadoDoTeste.Text = "Escolha a impressora na lista.";
            return;
        }
        var impressora = ((ImpressoraLocal)_listaDeImpressoras.SelectedItems[0].Tag!).Nome;
        // Paper width in millimetres: 58 when that button is checked, 80 otherwise.
        var largura = _papel58.Checked ? 58 : 80;
        _imprimirTeste.Enabled = false;
        _resultadoDoTeste.Text = "Enviando o teste para a " + impressora + "…";
        try
        {
            // A new id for each test, with a prefix that marks it as coming from this window, then
            // 32 hex digits.
            var id = "painel:" + Guid.NewGuid().ToString("N");
            var pdf = PdfDeTeste.Gerar(impressora, largura, DateTimeOffset.Now, Environment.MachineName);
            // The print call runs off the UI thread; only the job from the returned pair is used.
            var (trabalho, _) = await Task.Run(() => _registro.ImprimirAsync(id, impressora, largura, DocumentoDoTeste, pdf, CancellationToken.None));
            // Remembered so the timer keeps the result text in step with the job's later state.
            _ultimoTeste = trabalho.Id;
            _resultadoDoTeste.Text = Marca.FraseDoTeste(trabalho);
        }
        catch (Exception ex)
        {
            _resultadoDoTeste.Text = "O teste não saiu: " + ex.Message;
        }
        finally
        {
            _imprimirTeste.Enabled = true;
            // Runs on success and failure, so the list shows the new job without waiting for the
            // next tick.
            AtualizarTrabalhos();
        }
    }

    private void AtualizarTrabalhos()
    {
        // O resultado do teste não pode ficar olhando para trás depois de a fila já ter visto o
        // que aconteceu no segundo plano.
        if (_ultimoTeste is not null && _registro.Obter(_ultimoTeste) is { } feito) _resultadoDoTeste.Text = Marca.FraseDoTeste(feito);

        // At most 30 jobs are shown.
        var recentes = _registro.Recentes(30);
        var agora = DateTimeOffset.Now;
        // Jobs from today show only the time; older ones show day, month and time.
        var linhas = recentes.Select(t => new[]
        {
            t.CriadoEm.ToLocalTime().Date == DateTimeOffset.Now.Date ? t.CriadoEm.ToLocalTime().ToString("HH:mm:ss") : t.CriadoEm.ToLocalTime().ToString("dd/MM HH:mm"),
            t.Documento == DocumentoDoTeste ? "Teste de impressão" : t.Documento,
            Marca.ImpressoraEPapel(t),
            Marca.SituacaoNaLista(t, agora),
        }).ToList();
        // Each row is flattened by joining its cell texts with the 0x1F separator character, so
        // the current rows can be compared with the new ones in a single sequence check.
        var fotografia = _listaDeTrabalhos.Items.Cast<ListViewItem>().Select(i => string.Join("\x1f", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
        if (fotografia.SequenceEqual(linhas.Select(l => string.Join("\x1f", l)))) return; // nada mudou: não pisca
        _listaDeTrabalhos.BeginUpdate();
        _listaDeTrabalhos.Items.Clear();
        // The tooltip repeats the document and its status, which may be too long to read in the
        // columns.
        foreach (var linha in linhas) _listaDeTrabalhos.Items.Add(new ListViewItem(linha) { ToolTipText = $"{linha[1]} — {linha[3]}" });
        // A grey placeholder row when there are no jobs to show.
        if (linhas.Count == 0) _listaDeTrabalhos.Items.Add(new ListViewItem(["", "Nenhuma impressão nos últimos dois dias", "", ""]) { ForeColor = Marca.Apagado });
        _listaDeTrabalhos.EndUpdate();
    }

    /// <summary>Faz cada frase caber na largura disponível, com o texto indo para a segunda linha em vez de cortado.</summary>
    private void AjustarQuebras(TableLayoutPanel raiz)
    {
        // Usable width is the table's width minus its padding and 8 more, with a floor of 200: a
        // 760-wide table with 18 + 18 padding gives 716.
        var largura = Math.Max(200, raiz.ClientSize.Width - raiz.Padding.Horizontal - 8);
        // A height of 0 means no height limit, so each auto-sized label grows downward and wraps
        // at the width.
        foreach (var rotulo in _quebraveis) rotulo.MaximumSize = new Size(largura, 0);
    }

    /// <summary>
    /// Registers the label for AjustarQuebras and returns it, so it can be used inline when adding
    /// rows.
    /// </summary>
    private Label Quebravel(Label rotulo) { _quebraveis.Add(rotulo); return rotulo; }

    /// <summary>
    /// Grey auto-sized text with a starting maximum width of 680, which AjustarQuebras replaces for
    /// registered labels.
    /// </summary>
    private static Label Texto(string texto) => new()
    {
        Text = texto,
        AutoSize = true,
        ForeColor = Marca.Apagado,
        MaximumSize = new Size(680, 0),
        Margin = new Padding(0, 4, 0, 4),
    };

    /// <summary>
    /// Not static because it derives the bold font from the form's Font.
    /// </summary>
    private Label Titulo(string texto) => new()
    {
        Text = texto,
        AutoSize = true,
        Font = new Font(Font, FontStyle.Bold),
        Margin = new Padding(0, 12, 0, 4),
    };

    /// <summary>
    /// The title takes all remaining width and the button sits at the right in an auto-sized
    /// column.
    /// </summary>
    private Control TituloComBotao(string texto, Button botao)
    {
        var linha = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, Margin = new Padding(0, 4, 0, 4) };
        linha.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        linha.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var titulo = Titulo(texto);
        titulo.Anchor = AnchorStyles.Left;
        titulo.Margin = new Padding(0);
        linha.Controls.Add(titulo, 0, 0);
        linha.Controls.Add(botao, 1, 0);
        return linha;
    }

    private static LinkLabel Link(string texto, Action acao)
    {
        var link = new LinkLabel { Text = texto, AutoSize = true, LinkColor = Marca.Verde, ActiveLinkColor = Marca.Verde, Margin = new Padding(0, 6, 18, 0) };
        link.LinkClicked += (_, _) => acao();
        return link;
    }

    /// <summary>
    /// Detail view with one row selected at a time, kept highlighted when the list loses focus.
    /// </summary>
    private static ListView Lista(params (string Titulo, float Fatia)[] colunas)
    {
        var lista = new ListView
        {
            View = View.Details,
            Dock = DockStyle.Fill,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            ShowItemToolTips = true,
        };
        foreach (var (titulo, _) in colunas) lista.Columns.Add(titulo);
        // Each column gets its share of the client width minus 4: a width of 704 gives 700, so a
        // 0.42 column is 294 wide. It runs when the handle is created and on every resize.
        void medir() { var largura = lista.ClientSize.Width - 4; for (var i = 0; i < colunas.Length; i++) lista.Columns[i].Width = (int)(largura * colunas[i].Fatia); }
        lista.Resize += (_, _) => medir();
        lista.HandleCreated += (_, _) => medir();
        return lista;
    }

    /// <summary>Um protocolo da balança na lista, mostrado pelo rótulo.</summary>
    private sealed record Protocolo(string Nome)
    {
        /// <summary>
        /// The combo box shows this readable label, while Nome stays the value that is stored.
        /// </summary>
        public override string ToString() => ProtocolosDaBalanca.Rotulo(Nome);
    }
}
