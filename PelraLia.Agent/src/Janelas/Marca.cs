using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PelraLia.Agent.Balanca;
using PelraLia.Agent.Impressao;
using PelraLia.Agent.Trabalhos;

namespace PelraLia.Agent.Janelas;

/// <summary>
/// O que as janelas do Conector têm em comum: o ícone, as duas cores e as frases curtas que o
/// painel mostra sobre as impressoras, as impressões e a balança.
/// </summary>
public static class Marca
{
    /// <summary>A cor do que está no ar e dos links.</summary>
    public static readonly Color Verde = Color.FromArgb(22, 128, 61);

    /// <summary>A cor do texto de apoio e do que não atende agora.</summary>
    public static readonly Color Apagado = Color.FromArgb(110, 110, 110);

    /// <summary>O ícone no tamanho das janelas.</summary>
    public static Icon Icone() => Icone(SystemInformation.IconSize);

    /// <summary>
    /// O ícone desenhado na hora, sem arquivo de arte: um círculo verde. Quem recebe descarta.
    /// </summary>
    public static Icon Icone(Size tamanho)
    {
        using var desenho = new Bitmap(tamanho.Width, tamanho.Height);
        using (var g = Graphics.FromImage(desenho))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var pincel = new SolidBrush(Verde);
            // One pixel of margin on every side keeps the anti-aliased edge inside the bitmap.
            g.FillEllipse(pincel, 1, 1, tamanho.Width - 2, tamanho.Height - 2);
        }
        // FromHandle does not own the handle, so the clone takes its own copy and the handle from
        // GetHicon is destroyed here.
        var alca = desenho.GetHicon();
        try
        {
            using var emprestado = Icon.FromHandle(alca);
            return (Icon)emprestado.Clone();
        }
        finally
        {
            DestroyIcon(alca);
        }
    }

    /// <summary>Abre uma pasta no Explorador ou um link no navegador padrão.</summary>
    public static void Abrir(string alvo)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true });
        }
        catch (Win32Exception ex)
        {
            MessageBox.Show($"Não deu para abrir {alvo}: {ex.Message}", "ZaldaNia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>A balança guardada neste computador, ou por que não há nenhuma.</summary>
    public static string FraseDaBalanca(ConfiguracaoDaBalanca? atual, string? problema) =>
        atual is not null ? $"{atual.Rotulo}, {atual.Velocidade} bps, {atual.CasasDecimais} casas decimais"
        : problema is not null ? "Nenhuma balança em uso: a escolha guardada não vale (" + problema + ")"
        : "Nenhuma balança neste computador: na conferência do Vital ERP o peso é digitado";

    /// <summary>O resultado de pesar uma vez pelo painel; nula é a balança que não mandou peso no tempo.</summary>
    public static string FraseDaPesagem(Pesagem? pesagem, ConfiguracaoDaBalanca balanca) => pesagem?.Estado switch
    {
        null => $"A balança da {balanca.Porta} não mandou peso a tempo. Confira o cabo, a porta, o protocolo e a velocidade.",
        EstadoDaPesagem.Estavel => $"Peso lido: {pesagem.PesoKg:0.000} kg, estável. A balança da {balanca.Porta} está respondendo.",
        EstadoDaPesagem.Instavel => $"O peso não estabilizou ({pesagem.PesoKg:0.000} kg): espere o prato parar e pese de novo.",
        EstadoDaPesagem.Zero => "A balança respondeu e está em zero: ponha a mercadoria no prato e pese de novo.",
        EstadoDaPesagem.Negativo => $"A balança está negativa ({pesagem.PesoKg:0.000} kg): tare de novo com o prato vazio.",
        _ => "A balança respondeu, mas indica peso acima da capacidade dela.",
    };

    /// <summary>A situação da impressora numa palavra; o detalhe vai na coluna ao lado.</summary>
    public static string Situacao(ImpressoraLocal impressora) => impressora.Estado switch
    {
        EstadoDaImpressora.Pronta => "Pronta",
        EstadoDaImpressora.Ocupada => "Ocupada",
        EstadoDaImpressora.SemPapel => "Sem papel",
        EstadoDaImpressora.Offline => "Desligada",
        EstadoDaImpressora.Erro => "Com erro",
        EstadoDaImpressora.Pausada => "Pausada",
        _ => "Sem resposta",
    };

    /// <summary>O que aconteceu com o teste de impressão, numa frase para o operador.</summary>
    public static string FraseDoTeste(Trabalho teste)
    {
        var detalhe = teste.DetalheComAviso is { } d ? $" ({d})" : "";
        return teste.Estado switch
        {
            EstadoDoTrabalho.Recebido => $"O teste espera a vez de ir para a {teste.Impressora}.",
            EstadoDoTrabalho.EntregueAFila => $"O teste foi entregue ao Windows para a {teste.Impressora}. Confira se o papel saiu.",
            EstadoDoTrabalho.NaFila => $"O teste está na fila do Windows da {teste.Impressora}{detalhe}.",
            EstadoDoTrabalho.ComProblema => $"O teste está parado na fila da {teste.Impressora}{detalhe}. Resolva na impressora: ele sai quando ela voltar.",
            EstadoDoTrabalho.Entregue => $"O teste saiu para a {teste.Impressora}. Confira se o texto coube no papel de {teste.LarguraPapelMm} mm.",
            EstadoDoTrabalho.SaiuDepoisDeProblema => $"O teste saiu da fila da {teste.Impressora} depois de um problema{detalhe}. Confira se o papel saiu.",
            EstadoDoTrabalho.Cancelado => $"O teste foi tirado da fila da {teste.Impressora}.",
            _ => $"O teste não saiu{detalhe}.",
        };
    }

    /// <summary>A impressora e o papel de uma impressão, para a lista.</summary>
    public static string ImpressoraEPapel(Trabalho trabalho)
    {
        // A label keeps the paper it was measured on; a label not yet sent has width 0.
        var papel = trabalho.Papel ?? (trabalho.LarguraPapelMm > 0 ? $"{trabalho.LarguraPapelMm} mm" : null);
        return papel is null ? trabalho.Impressora : $"{trabalho.Impressora} · {papel}";
    }

    /// <summary>
    /// A situação de uma impressão na lista, com o detalhe. A que ainda espera e já passou do
    /// prazo de acompanhamento diz que ninguém mais olha a fila por ela.
    /// </summary>
    public static string SituacaoNaLista(Trabalho trabalho, DateTimeOffset agora)
    {
        var situacao = trabalho.Estado switch
        {
            EstadoDoTrabalho.Recebido => "Recebido",
            EstadoDoTrabalho.EntregueAFila => "Entregue ao Windows",
            EstadoDoTrabalho.NaFila => "Na fila",
            EstadoDoTrabalho.ComProblema => "Parado na fila",
            EstadoDoTrabalho.Entregue => "Saiu para a impressora",
            EstadoDoTrabalho.SaiuDepoisDeProblema => "Saiu da fila depois de um problema",
            EstadoDoTrabalho.Cancelado => "Cancelado",
            _ => "Não saiu",
        };
        var esperando = trabalho.Estado is EstadoDoTrabalho.Recebido or EstadoDoTrabalho.EntregueAFila
            or EstadoDoTrabalho.NaFila or EstadoDoTrabalho.ComProblema;
        if (esperando && agora - trabalho.AtualizadoEm > RegistroDeTrabalhos.PrazoDeAcompanhamento)
            situacao += ", sem notícia da fila desde " + trabalho.AtualizadoEm.ToLocalTime().ToString("HH:mm") + ": confira na impressora";
        return trabalho.DetalheComAviso is { } detalhe ? $"{situacao} — {detalhe}" : situacao;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint alca);
}
