using System.Text;

namespace PelraLia.Agent.Balanca;

/// <summary>
/// Uma leitura de balança que não deu certo. <c>Codigo</c> é o código que
/// vai no problema da rota.
/// </summary>
public sealed class FalhaDaBalanca(string codigo, string mensagem) : Exception(mensagem)
{
    /// <summary>O código do problema, como `scale_not_configured` ou `scale_unavailable`.</summary>
    public string Codigo { get; } = codigo;
}

/// <summary>
/// O leitor da balança que a escolha do cliente aponta: abre a porta só
/// dentro da pesagem e segura a leitura até o peso estar parado.
/// </summary>
public sealed class BalancaSerial : IBalanca
{
    private EscolhaDaBalanca escolha;
    private IPortasSeriais portas;

    /// <summary>
    /// Como a leitura olha a porta: 250 ms por vez, e uma cauda de até 120
    /// caracteres no aviso.
    /// </summary>
    private const int JanelaMs = 250;
    private const int CaudaNoMaximo = 120;

    /// <summary>O relógio dos prazos (<see cref="TimeProvider.System"/> quando não é passado).</summary>
    private readonly TimeProvider _relogio;

    /// <summary>
    /// A balança da escolha, lida pelas portas dadas. <c>relogio</c> cai no
    /// do SO quando não é passado.
    /// </summary>
    public BalancaSerial(EscolhaDaBalanca escolha, IPortasSeriais portas,
        TimeProvider? relogio = null)
    {
        this.escolha = escolha;
        this.portas = portas;
        _relogio = relogio ?? TimeProvider.System;
    }

    /// <summary>A balança escolhida agora; nula quando o cliente não disse qual é.</summary>
    public ConfiguracaoDaBalanca? Configurada => escolha.Atual;

    /// <summary>
    /// O peso desta vez: o primeiro que não for instável, ou o último lido
    /// quando o prazo acaba.
    /// </summary>
    /// <param name="espera">Quanto a leitura segura a porta.</param>
    /// <exception cref="FalhaDaBalanca">Não há balança escolhida, ela fica muda ou
    /// não trouxe um peso que o protocolo reconheça (o <c>Codigo</c> é o que vai no problema).</exception>
    public async Task<Pesagem> PesarAsync(TimeSpan espera, CancellationToken cancelamento)
    {
        // The choice is read once per weighing, so a change made mid-read only applies to the next
        // one.
        if (Configurada is not { } balanca)
            throw new FalhaDaBalanca("scale_not_configured", escolha.Problema
                ?? "nenhuma balança configurada neste computador");

        var protocolo = ProtocolosDaBalanca.Criar(balanca);
        // The deadline comes from the injected clock so tests can move time without waiting.
        var ate = _relogio.GetUtcNow() + espera;
        var destino = new byte[256];
        var cauda = new StringBuilder();
        Pesagem? ultima = null;

        // The port is open only for this weighing and is released on every exit, including the
        // early return.
        await using var porta = portas.Abrir(balanca);
        while (true)
        {
            var restante = ate - _relogio.GetUtcNow();
            if (restante <= TimeSpan.Zero)
                break;

            // Pede o peso de novo a cada volta, quando o protocolo pede.
            if (!protocolo.Solicitacao.IsEmpty)
                await porta.EscreverAsync(protocolo.Solicitacao, cancelamento);
            // Olha uma janela curta da porta, não o prazo inteiro de uma vez;
            // o cancelamento de quem chamou continua valendo.
            using var janela = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
            // The window never runs past the deadline: with 100 ms left it waits 100 ms, not 250.
            janela.CancelAfter(TimeSpan.FromMilliseconds(
                Math.Min(restante.TotalMilliseconds, JanelaMs)));
            try
            {
                while (true)
                {
                    var lidos = await porta.LerAsync(destino, janela.Token);
                    // A read of zero bytes ends this window early and the outer loop asks again.
                    if (lidos <= 0)
                        break;
                    // Só o começo do que a porta mandou: o bastante pra diagnosticar
                    // o engano, sem deixar o aviso do erro crescer sem conta.
                    if (cauda.Length < CaudaNoMaximo)
                        cauda.Append(LeitorDeQuadros.Texto(destino.Take(lidos)));
                    foreach (var leitura in protocolo.Alimentar(destino.AsSpan(0, lidos)))
                    {
                        // An unstable reading is kept in case the deadline ends with nothing
                        // better.
                        ultima = leitura;
                        // Any state other than unstable returns at once, ending the wait early.
                        if (leitura.Estado != EstadoDaPesagem.Instavel)
                            return leitura;
                    }
                }
            }
            catch (OperationCanceledException) when (!cancelamento.IsCancellationRequested)
            {
                // Janela esgotada: o prazo da pesagem segue na porta aberta.
            }
        }

        // A caller cancellation wins over a reading already held.
        cancelamento.ThrowIfCancellationRequested();
        if (ultima is not null)
            return ultima;

        // An empty tail means silence; a tail means bytes came but no frame was recognised, often
        // a rate mismatch.
        throw new FalhaDaBalanca("scale_unavailable", cauda.Length == 0
            ? $"a balança em {balanca.Porta} não respondeu em {espera.TotalMilliseconds:0} ms"
            : $"a balança em {balanca.Porta} respondeu algo que o protocolo {balanca.Protocolo} não reconhece " +
              $"(confira a velocidade, hoje {balanca.Velocidade}): «{cauda}»");
    }
}
