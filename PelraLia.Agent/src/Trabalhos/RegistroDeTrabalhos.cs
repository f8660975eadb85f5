using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelraLia.Agent.Impressao;

namespace PelraLia.Agent.Trabalhos;

// O que o Agente viu passar pela fila de impressão deste computador.
//
// Duas regras que explicam o desenho:
//
// 1. A entrega à fila é para todo pedido assinado — o caixa não espera a impressora andar
//    para retirar o pedido da venda. A recusa só é dada de cara pelo que dá para provar sem
//    tocar na fila: o Windows não conhece a impressora ou não a considera pronta.
//
// 2. O pedido é feito de forma idempotente. A tela manda o trabalho até achar que recebeu
//    resposta do computador; quando a resposta se perde, manda de novo. Mandar duas vezes não
//    pode virar duas etiquetas ou duas folhas de caixa.
public sealed class RegistroDeTrabalhos : IDisposable
{
    // Trabalhos mais antigos que isto são descartados ao carregar o journal.
    public static readonly TimeSpan Retencao = TimeSpan.FromDays(2);

    // O tempo que o Agente fica acompanhando um trabalho depois de entregar à fila.
    public static readonly TimeSpan PrazoDeAcompanhamento = TimeSpan.FromMinutes(5);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IImpressoras _impressoras;
    private readonly ILogger<RegistroDeTrabalhos> _log;
    private readonly string _arquivo;
    private readonly TimeProvider _relogio;
    private readonly TimeSpan _intervalo;
    private readonly ConcurrentDictionary<string, Trabalho> _trabalhos = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _umDeCadaVez = new(1, 1);
    private readonly Lock _gravacao = new();
    private readonly CancellationTokenSource _parada = new();

    public RegistroDeTrabalhos(IImpressoras impressoras, ConfiguracaoDoAgente configuracao, ILogger<RegistroDeTrabalhos> log,
        TimeProvider? relogio = null, TimeSpan? intervaloDeLeitura = null)
    {
        _impressoras = impressoras;
        _log = log;
        _relogio = relogio ?? TimeProvider.System;
        _intervalo = intervaloDeLeitura ?? TimeSpan.FromMilliseconds(500);

        Directory.CreateDirectory(configuracao.PastaDeDados);
        _arquivo = Path.Combine(configuracao.PastaDeDados, "trabalhos.jsonl");
        Carregar();
    }

    public Trabalho? Obter(string id) => _trabalhos.TryGetValue(id, out var t) ? t : null;

    public IReadOnlyList<Trabalho> Recentes(int quantos = 50) =>
        _trabalhos.Values.OrderByDescending(t => t.CriadoEm).Take(quantos).ToList();

    // Impressão idempotente.
    //
    // O mesmo pedido de novo (mesmo hash) devolve o trabalho que já existe, sem enviar de novo
    // à impressora. Se o mesmo id veio com outro conteúdo, outro formato ou outra impressora,
    // o Agente recusa.
    public Task<(Trabalho Trabalho, bool Novo)> ImprimirAsync(
        string id, string impressora, int larguraMm, string documento, byte[] pdf,
        CancellationToken cancelamento) =>
        ImprimirAsync(id, impressora, larguraMm, documento, pdf, FormatoDoTrabalho.Pdf, 1, cancelamento);

    public Task<(Trabalho Trabalho, bool Novo)> ImprimirEtiquetaAsync(
        string id, string impressora, string documento, byte[] pdf, int copias,
        CancellationToken cancelamento) =>
        ImprimirAsync(id, impressora, 0, documento, pdf, FormatoDoTrabalho.Etiqueta, copias, cancelamento);

    public Task<(Trabalho Trabalho, bool Novo)> ImprimirTextoAsync(
        string id, string impressora, int larguraMm, string documento, string texto, bool corte,
        CancellationToken cancelamento) =>
        ImprimirAsync(id, impressora, larguraMm, documento, ViaEmTexto.EscPos(texto, larguraMm, corte),
            FormatoDoTrabalho.EscPos, 1, cancelamento);

    private async Task<(Trabalho Trabalho, bool Novo)> ImprimirAsync(
        string id, string impressora, int larguraMm, string documento, byte[] conteudo,
        FormatoDoTrabalho formato, int copias, CancellationToken cancelamento)
    {
        var hash = Hash(impressora, larguraMm, documento, conteudo, formato, copias);

        var agora = _relogio.GetUtcNow();
        var t = new Trabalho
        {
            Id = id, Impressora = impressora, LarguraPapelMm = larguraMm, Documento = documento,
            NomeNaFila = $"{(formato == FormatoDoTrabalho.Etiqueta ? "Vital" : "PelraLia")} · {documento} · {id[..Math.Min(id.Length, 48)]}",
            HashDoPedido = hash, Formato = formato, Copias = copias, Estado = EstadoDoTrabalho.Recebido, CriadoEm = agora, AtualizadoEm = agora,
        };

        // GetOrAdd decides the race between two sends of the same id: only the caller whose
        // instance went in prints, and every other caller gets the stored job back without
        // touching the printer.
        var existente = _trabalhos.GetOrAdd(id, t);
        if (!ReferenceEquals(existente, t))
        {
            // A repeated id with a different hash is refused rather than printed, because the
            // first request may already have reached the queue.
            if (!string.Equals(existente.HashDoPedido, hash, StringComparison.Ordinal)) throw new ConflitoDeTrabalho(id);
            return (existente, false);
        }
        // The job is journaled as received before waiting for the printer, so a request accepted
        // just before a shutdown still shows up after a restart.
        Gravar(t);

        // Only one job at a time talks to the Windows queue; a cancelled wait fails the job and
        // throws before the try, so Release is never called for a slot that was not taken.
        try
        {
            await _umDeCadaVez.WaitAsync(cancelamento);
        }
        catch (OperationCanceledException)
        {
            Falhar(id, "print_failed", "o pedido foi cancelado antes de chegar a fila do Windows");
            throw;
        }
        try
        {
            // The cashier may have cancelled the job while it waited for the slot: nothing is sent.
            if (Obter(id) is { Estado: EstadoDoTrabalho.Cancelado } cancelado) return (cancelado, true);

            var encontrada = _impressoras.Encontrar(impressora);
            if (encontrada is null)
                return (Falhar(id, "impressora_nao_encontrada",
                    $"a impressora \"{impressora}\" nao esta instalada neste computador"), true);

            // Só recusa o que o Agente consegue provar: que o Windows não conhece a impressora
            // ou não a considera pronta.
            if (!encontrada.RecebeAgora)
                return (Falhar(id, "printer_unavailable",
                    $"a impressora \"{encontrada.Nome}\" nao esta pronta: " +
                    $"{encontrada.Detalhe ?? encontrada.Estado.ToString()} — nada foi enviado"), true);

            int folhas;
            Func<Trabalho, Trabalho>? ajuste = null;
            switch (formato)
            {
                case FormatoDoTrabalho.Etiqueta:
                {
                    var enviada = await _impressoras.EnviarEtiquetaAsync(encontrada.Nome, t.NomeNaFila, conteudo, copias, cancelamento);
                    if (enviada.Aviso is not null)
                        _log.LogWarning("trabalho {Id}: {Aviso}", id, enviada.Aviso);
                    folhas = enviada.Folhas;

                    // O trabalho passa a guardar o papel que de fato foi usado.
                    ajuste = x => x with
                    {
                        LarguraPapelMm = (int)Math.Round(enviada.LarguraMm),
                        Papel = PapelDaEtiqueta.Medida(enviada.LarguraMm, enviada.AlturaMm),
                        Aviso = enviada.Aviso,
                    };
                    break;
                }
                case FormatoDoTrabalho.Pdf:
                    folhas = await _impressoras.EnviarAsync(encontrada.Nome, t.NomeNaFila, conteudo, cancelamento);
                    break;
                default:
                    await _impressoras.EnviarBrutoAsync(encontrada.Nome, t.NomeNaFila, conteudo, cancelamento);
                    // Raw text is always counted as one sheet.
                    folhas = 1;
                    break;
            }

            var atual = Atualizar(id, EstadoDoTrabalho.EntregueAFila, null, folhas, encontrada.Nome, ajuste: ajuste);

            // Following the queue runs in the background and is stopped by the disposal token, not
            // by the caller's token, so the checkout's answer does not wait for the printer.
            _ = Task.Run(() => AcompanharAsync(id, _parada.Token));

            return (atual, true);
        }
        catch (FalhaDeImpressao ex)
        {
            _log.LogWarning("trabalho {Id}: {Codigo} {Mensagem}", id, ex.Codigo, ex.Message);
            return (Falhar(id, ex.Codigo, ex.Message), true);
        }
        catch (OperationCanceledException)
        {
            // The senders honour the token only before they hand the job to the queue.
            Falhar(id, "print_failed", "o pedido foi cancelado antes de chegar a fila do Windows");
            throw;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "trabalho {Id}: falha inesperada", id);
            return (Falhar(id, "print_failed", $"falha ao imprimir: {ex.Message}"), true);
        }
        finally
        {
            _umDeCadaVez.Release();
        }
    }

    public static string Hash(string impressora, int larguraMm, string documento, byte[] pdf) =>
        Hash(impressora, larguraMm, documento, pdf, FormatoDoTrabalho.Pdf);

    internal static string Hash(
        string impressora, int larguraMm, string documento, byte[] conteudo,
        FormatoDoTrabalho formato, int copias = 1)
    {
        // Cada formato tem seu prefixo, para que pedidos de formatos diferentes nunca tenham o
        // mesmo hash.
        const string escpos = "escpos\n", etiqueta = "etiqueta\n", pdf = "";
        // The format prefix keeps a PDF, raw-text and label request with the same bytes apart; for
        // labels the copy count is also in the prefix, so asking for 2 copies instead of 1 under
        // the same id is a conflict, not a repeat.
        string prefixo = formato == FormatoDoTrabalho.Etiqueta ? $"{etiqueta}{copias}\n"
            : formato == FormatoDoTrabalho.Pdf ? pdf : escpos;

        using var sha = SHA256.Create();
        // A impressora entra em maiúsculas: "Migração" e "migração" são a mesma impressora;
        // "migracao" é outra.
        var cabeca = Encoding.UTF8.GetBytes($"{prefixo}{impressora.ToUpperInvariant()}\n{larguraMm}\n{documento}\n");
        sha.TransformBlock(cabeca, 0, cabeca.Length, null, 0);
        sha.TransformFinalBlock(conteudo, 0, conteudo.Length);
        return Convert.ToHexStringLower(sha.Hash!);
    }

    // Cancela um pedido enquanto ele ainda não saiu da fila do Windows.
    public Trabalho? Cancelar(string id)
    {
        var t = Obter(id);
        if (t is null) return null;
        // A finished job is returned as it is, so a late cancel cannot overwrite Delivered or
        // Failed.
        if (t.Concluido) return t; // saiu da fila de qualquer jeito — não existe "cancelado" depois

        var removida = _impressoras.CancelarTrabalho(t.Impressora, t.NomeNaFila);
        return Atualizar(id, EstadoDoTrabalho.Cancelado, removida
            ? "tirado da fila do Windows a pedido do caixa"
            : "nao estava mais na fila do Windows");
    }

    // Lê de novo na fila do Windows o que aconteceu com o trabalho.
    public Trabalho? Reler(string id)
    {
        var t = Obter(id);
        // A job still in Received has not been handed to the queue, so there is nothing to read
        // there yet.
        if (t is null || t.Concluido || t.Estado == EstadoDoTrabalho.Recebido) return t;

        return Aplicar(t, _impressoras.LerTrabalho(t.Impressora, t.NomeNaFila));
    }

    // Enquanto a impressora ainda não disse o resultado do trabalho, o Agente pergunta de
    // tempos em tempos. Depois do prazo de acompanhamento o que faltar fica com a tela.
    private async Task AcompanharAsync(string id, CancellationToken parada)
    {
        // The deadline is taken once; after 5 minutes the job keeps its last state even if it
        // never finished.
        var limite = _relogio.GetUtcNow() + PrazoDeAcompanhamento;
        try
        {
            while (!parada.IsCancellationRequested && _relogio.GetUtcNow() < limite)
            {
                var t = Reler(id);
                if (t is null || t.Concluido) return;
                // The delay uses the same clock as the deadline, so a test clock moves both
                // together.
                await Task.Delay(_intervalo, _relogio, parada);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "trabalho {Id}: acompanhamento da fila interrompido", id);
        }
    }

    // Traduz o que a fila do Windows diz para o estado do trabalho.
    private Trabalho Aplicar(Trabalho t, LeituraDaFila leitura)
    {
        var (estado, detalhe) = leitura.Situacao switch
        {
            SituacaoNaFila.NaFila => (EstadoDoTrabalho.NaFila, leitura.Detalhe),
            SituacaoNaFila.ComProblema => (EstadoDoTrabalho.ComProblema, leitura.Detalhe),

            SituacaoNaFila.Impresso => (EstadoDoTrabalho.Entregue, "o Windows marcou o trabalho como impresso"),

            SituacaoNaFila.Apagado => t.Estado == EstadoDoTrabalho.Cancelado
                ? (EstadoDoTrabalho.Cancelado, t.Detalhe)
                : (EstadoDoTrabalho.SaiuDepoisDeProblema, "o trabalho foi apagado da fila do Windows"),

            // Sumiu da fila: se tinha travado antes, o que travou acabou.
            SituacaoNaFila.ForaDaFila => t.Estado == EstadoDoTrabalho.ComProblema
                ? (EstadoDoTrabalho.SaiuDepoisDeProblema, "saiu da fila depois de: " + t.Detalhe)
                : (EstadoDoTrabalho.Entregue, "a impressora recebeu o trabalho"),

            _ => (t.Estado, t.Detalhe),
        };

        // An unchanged reading writes nothing, so polling every 500 ms does not grow the journal.
        if (estado == t.Estado && detalhe == t.Detalhe) return t;
        return Atualizar(t.Id, estado, detalhe);
    }

    private Trabalho Falhar(string id, string codigo, string detalhe) =>
        Atualizar(id, EstadoDoTrabalho.Falhou, detalhe, codigoDaFalha: codigo);

    private Trabalho Atualizar(string id, EstadoDoTrabalho estado, string? detalhe,
        int? paginas = null, string? impressora = null, string? codigoDaFalha = null,
        Func<Trabalho, Trabalho>? ajuste = null)
    {
        Trabalho atual;
        // A gravação do journal não é thread-safe, e acompanhar um trabalho é uma tarefa de
        // fundo: sem esta trava, duas atualizações ao mesmo tempo intercalam as linhas do .jsonl.
        lock (_gravacao)
        {
            // The map is read and replaced inside the lock, so two updates of the same job cannot
            // both start from the same previous value and lose one change.
            if (!_trabalhos.TryGetValue(id, out var anterior))
                throw new InvalidOperationException($"trabalho {id} inexistente");

            // Null optional arguments keep the previous values; the detail is the exception and is
            // always replaced, even with null.
            atual = anterior with
            {
                Estado = estado,
                Detalhe = detalhe,
                Paginas = paginas ?? anterior.Paginas,
                Impressora = impressora ?? anterior.Impressora,
                CodigoDaFalha = codigoDaFalha ?? anterior.CodigoDaFalha,
                AtualizadoEm = _relogio.GetUtcNow(),
            };
            if (ajuste is not null) atual = ajuste(atual);
            // The line is appended before the map changes, so whatever a reader sees has already
            // been written.
            GravarNaTrava(atual);
            _trabalhos[id] = atual;
        }
        _log.LogInformation("trabalho {Id} na {Impressora}: {Estado} {Detalhe}", id, atual.Impressora, estado, detalhe);
        return atual;
    }

    private void Gravar(Trabalho t)
    {
        lock (_gravacao) GravarNaTrava(t);
    }

    // JSONL: uma linha por mudança de estado do trabalho.
    private void GravarNaTrava(Trabalho t)
    {
        try
        {
            // Each line is a full snapshot of the job, so on load the last line for an id wins.
            File.AppendAllText(_arquivo, JsonSerializer.Serialize(t, Json) + "\n");
        }
        catch (IOException ex)
        {
            _log.LogWarning(ex, "journal: nao foi possivel gravar o trabalho {Id}", t.Id);
        }
    }

    private void Carregar()
    {
        if (!File.Exists(_arquivo)) return;

        var limite = _relogio.GetUtcNow() - Retencao;
        foreach (var linha in File.ReadLines(_arquivo))
        {
            if (string.IsNullOrWhiteSpace(linha)) continue;
            try
            {
                var t = JsonSerializer.Deserialize<Trabalho>(linha, Json);
                // Retention counts from creation, not from the last update, so a job created 47
                // hours ago and updated now still goes after 2 days.
                if (t is null || t.CriadoEm < limite) continue;
                _trabalhos[t.Id] = t;
            }
            catch (JsonException) { /* linha rasgada no último desligamento: o anterior vale */ }
        }

        // Enxugar o arquivo antes de começar a gravar de novo, para ele não crescer para sempre.
        lock (_gravacao)
        {
            var compactado = _arquivo + ".novo";
            File.WriteAllLines(compactado, _trabalhos.Values.OrderBy(t => t.CriadoEm).Select(t => JsonSerializer.Serialize(t, Json)));
            File.Move(compactado, _arquivo, overwrite: true);
        }
    }

    public void Dispose()
    {
        // Cancelling stops every background follower; a job still in Delivered to queue then stays
        // there until reread.
        _parada.Cancel();
        _parada.Dispose();
        _umDeCadaVez.Dispose();
    }
}
