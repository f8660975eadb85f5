using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace PelraLia.Agent.Tef;

/// <summary>
/// As opções do E1_Connect: a operação TEF só responde quando termina (a bancada mediu
/// até 171 s), por isso o tempo-limite da operação começa em 10 minutos e o das consultas
/// em 15 s: não dá para pôr o mesmo cronômetro nos dois.
/// </summary>
public sealed record OpcoesDoElginTefWeb
{
    public const string EnderecoPadrao = "http://127.0.0.1:2001/tef/v1/";

    public Uri Endereco { get; init; } = new(EnderecoPadrao);

    /// <summary>O tempo de uma operação TEF: no mínimo 3 minutos.</summary>
    public TimeSpan TempoLimiteDaOperacao { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>As consultas respondem na hora: não esperam os 10 min da operação.</summary>
    public TimeSpan TempoLimiteDaConsulta { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>O tempo para abrir a conexão com o E1_Connect.</summary>
    public TimeSpan TempoLimiteDaConexao { get; init; } = TimeSpan.FromSeconds(5);

    public void Validar()
    {
        // Only absolute http URIs on a loopback address are accepted; https and remote hosts are
        // rejected.
        if (!Endereco.IsAbsoluteUri || Endereco.Scheme != Uri.UriSchemeHttp || !Endereco.IsLoopback)
            throw new InvalidOperationException(
                $"o endereço do E1_Connect precisa ser http no próprio computador (127.0.0.1): {Endereco}");

        // The 3-minute minimum sits above the 171 s that the bench measured, so a slow but valid
        // operation is not cut off.
        if (TempoLimiteDaOperacao < TimeSpan.FromMinutes(3))
            throw new InvalidOperationException(
                "o tempo-limite da operação TEF não pode ser curto: no mínimo 3 minutos (a bancada mediu até 171 s)");
    }
}

/// <summary>
/// O provedor Elgin TEF Web: JSON com o E1_Connect no próprio computador, com os valores
/// em reais como texto, e <see cref="ConfirmaSozinho"/> porque a confirmação fica com o
/// E1_Connect.
/// </summary>
public sealed class ElginTefWeb : IProvedorDeTef, IDisposable
{
    public const string NomeDoProvedor = "ELGIN_TEF_WEB";

    private readonly HttpClient _http;
    private readonly OpcoesDoElginTefWeb _opcoes;
    private readonly TimeProvider _relogio;
    private readonly ILogger _log;

    public ElginTefWeb(OpcoesDoElginTefWeb opcoes, ILogger<ElginTefWeb>? log = null,
        TimeProvider? relogio = null, HttpMessageHandler? transporte = null)
    {
        opcoes.Validar();
        _opcoes = opcoes;
        _relogio = relogio ?? TimeProvider.System;
        _log = log ?? NullLogger<ElginTefWeb>.Instance;

        // A transport passed in by the caller is used as given, so its proxy, connection timeout
        // and pooling settings replace these.
        transporte ??= new SocketsHttpHandler
        {
            // O E1_Connect é local: o proxy corporativo da loja não tem nada que fazer aqui.
            UseProxy = false,
            ConnectTimeout = opcoes.TempoLimiteDaConexao,
            // Uma conexão por chamada: nada de reaproveitar conexão.
            PooledConnectionLifetime = TimeSpan.Zero,
        };

        // O cronômetro é por chamada (CancelAfter) — o do HttpClient fica desligado para
        // a consulta não herdar os dez minutos da operação.
        _http = new HttpClient(transporte)
        {
            BaseAddress = opcoes.Endereco,
            Timeout = Timeout.InfiniteTimeSpan,
        };
    }

    public string Nome => NomeDoProvedor;

    /// <summary>
    /// Always true: this provider never sends the confirmation itself.
    /// </summary>
    public bool ConfirmaSozinho => true;

    public Task<RetornoDoProvedor> VenderAsync(PedidoDeVendaTef pedido, CancellationToken cancelamento)
    {
        var corpo = new Dictionary<string, string> { ["valor"] = Reais(pedido.Valor) };

        string rota;
        switch (pedido.Forma)
        {
            case FormaDoTef.Debito:
            // Any form this switch does not list falls back to debit.
            default:
                rota = "venda/debito";
                break;

            // A rota do crédito leva parcelas e financiamento também à vista.
            case FormaDoTef.Credito:
                rota = "venda/credito";
                corpo["parcelas"] = "1";
                corpo["financiamento"] = "1";
                break;

            case FormaDoTef.CreditoParcelado:
                rota = "venda/credito";
                corpo["parcelas"] = (pedido.Parcelas
                    ?? throw new ArgumentException("o parcelado precisa das parcelas", nameof(pedido)))
                    .ToString(CultureInfo.InvariantCulture);
                // Null and unknown financing values both throw; the store maps to "3" and the
                // issuer to "2".
                corpo["financiamento"] = (pedido.Financiamento ?? throw new ArgumentException(
                        "o parcelado precisa do financiamento: pela loja ou pelo emissor", nameof(pedido)))
                    switch
                    {
                        FinanciamentoTef.Loja => "3",
                        FinanciamentoTef.Emissor => "2",
                        _ => throw new ArgumentException("o parcelado precisa do financiamento: pela loja ou pelo emissor", nameof(pedido)),
                    };
                break;
        }

        return ChamarAsync(HttpMethod.Post, rota, corpo, TipoDeOperacaoTef.Venda,
            _opcoes.TempoLimiteDaOperacao, cancelamento);
    }

    public Task<RetornoDoProvedor> CancelarAsync(PedidoDeCancelamentoTef pedido, CancellationToken cancelamento)
    {
        // Em reais como texto E com a data da venda original no mesmo corpo, dd/MM/yy.
        var corpo = new Dictionary<string, string>
        {
            ["valor"] = Reais(pedido.Valor),
            ["nsu"] = pedido.Nsu,
            ["data"] = pedido.DataDaTransacao.ToString("dd/MM/yy", CultureInfo.InvariantCulture),
        };

        return ChamarAsync(HttpMethod.Post, "adm/cancelamento", corpo,
            TipoDeOperacaoTef.Cancelamento, _opcoes.TempoLimiteDaOperacao, cancelamento);
    }

    public Task<RetornoDoProvedor> UltimoRetornoAsync(CancellationToken cancelamento) =>
        ChamarAsync(HttpMethod.Get, "ultimo_retorno", corpo: null, esperado: null,
            _opcoes.TempoLimiteDaConsulta, cancelamento);

    /// <summary>
    /// Rounds to 2 places and always uses a dot, for example 12.345m becomes "12.34" (banker's
    /// rounding) and 5m becomes "5.00".
    /// </summary>
    internal static string Reais(decimal valor) =>
        decimal.Round(valor, 2).ToString("0.00", CultureInfo.InvariantCulture);

    private async Task<RetornoDoProvedor> ChamarAsync(HttpMethod metodo, string rota,
        Dictionary<string, string>? corpo, TipoDeOperacaoTef? esperado, TimeSpan prazo,
        CancellationToken cancelamento)
    {
        var inicio = _relogio.GetTimestamp();
        // Linked to the caller's token, so either the deadline or the caller can end the call; the
        // two catch filters below tell them apart.
        using var cronometro = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
        cronometro.CancelAfter(prazo);

        try
        {
            using var requisicao = new HttpRequestMessage(metodo, rota);

            // Connection: close — cada chamada abre e fecha a própria conexão.
            requisicao.Headers.ConnectionClose = true;

            if (corpo is not null)
            {
                requisicao.Content = new StringContent(
                    JsonSerializer.Serialize(corpo), Encoding.UTF8);
                requisicao.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/json");
            }

            using HttpResponseMessage resposta =
                await _http.SendAsync(requisicao, HttpCompletionOption.ResponseHeadersRead,
                    cronometro.Token).ConfigureAwait(false);
            var texto = await resposta.Content.ReadAsStringAsync(cronometro.Token).ConfigureAwait(false);

            int status = (int)resposta.StatusCode;
            // Any non-2xx status is reported as no response, carrying the HTTP code, and the body
            // is not parsed.
            if (!resposta.IsSuccessStatusCode)
                return Registrar(rota, inicio, new RetornoDoProvedor
                {
                    Situacao = SituacaoDaChamada.SemResposta,
                    StatusHttp = status,
                    Detalhe = $"o E1_Connect respondeu HTTP {status}",
                });

            var envelope = RetornoElgin.Ler(texto);
            if (envelope is null)
                return Registrar(rota, inicio, new RetornoDoProvedor
                {
                    Situacao = SituacaoDaChamada.SemResposta,
                    StatusHttp = status,
                    Detalhe = "o E1_Connect respondeu algo que não é o envelope do TEF",
                });

            var tipo = RetornoElgin.TipoDoHeader(envelope.Header);

            // O chamador pode dizer de que tipo o envelope tem que ser: um envelope de
            // outro tipo volta com o detalhe.
            var operacao = esperado ?? (tipo switch
            {
                TipoDoRetornoTef.Venda => TipoDeOperacaoTef.Venda,
                TipoDoRetornoTef.Cancelamento => TipoDeOperacaoTef.Cancelamento,
                _ => null,
            });

            return Registrar(rota, inicio, new RetornoDoProvedor
            {
                Situacao = SituacaoDaChamada.Respondeu,
                Tipo = tipo,
                IdDaInteracao = envelope.Id,
                Desfecho = operacao is { } o ? RetornoElgin.Desfecho(envelope, o) : null,
                Resultado = operacao is { } r ? RetornoElgin.Resultado(envelope, r, _relogio.LocalTimeZone) : null,
                StatusHttp = status,
                Detalhe = esperado is { } op && !RetornoElgin.Confere(tipo, op)
                    ? $"o E1_Connect devolveu um envelope de outro tipo ({envelope.Header ?? "sem header"})"
                    : null,
            });
        }
        catch (OperationCanceledException) when (cancelamento.IsCancellationRequested)
        {
            // Cancelamento do chamador: o contrato da interface é que ele suba como tal.
            throw;
        }
        catch (OperationCanceledException)
        {
            return Registrar(rota, inicio, new RetornoDoProvedor
            {
                Situacao = SituacaoDaChamada.SemResposta,
                Detalhe = $"o E1_Connect não respondeu em {prazo.TotalSeconds:0} s",
            });
        }
        catch (HttpRequestException ex) when (NaoConectou(ex))
        {
            return Registrar(rota, inicio, new RetornoDoProvedor
            {
                Situacao = SituacaoDaChamada.NaoConectou,
                Detalhe = $"o E1_Connect não está atendendo em {_opcoes.Endereco.Authority} " +
                          "(o Elgin TEF Hub está instalado e o usuário do Windows entrou?)",
            });
        }
        catch (HttpRequestException ex)
        {
            return Registrar(rota, inicio, new RetornoDoProvedor
            {
                Situacao = SituacaoDaChamada.SemResposta,
                Detalhe = $"a conexão com o E1_Connect caiu antes da resposta ({ex.HttpRequestError})",
            });
        }
    }

    /// <summary>
    /// A refused or failed connect means nothing is listening; any other HttpRequestException means
    /// the connection dropped after it was made.
    /// </summary>
    private static bool NaoConectou(HttpRequestException e) =>
        e.HttpRequestError == HttpRequestError.ConnectionError
        || e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused };

    /// <summary>
    /// Logs the elapsed time from the injected clock and returns r unchanged, so each return can be
    /// wrapped inline.
    /// </summary>
    private RetornoDoProvedor Registrar(string rota, long inicio, RetornoDoProvedor r)
    {
        _log.LogInformation(
            "E1_Connect {Rota}: {Situacao} HTTP {Status} em {Segundos:0.0} s, {Tipo} {Desfecho}",
            rota, r.Situacao, r.StatusHttp, _relogio.GetElapsedTime(inicio).TotalSeconds, r.Tipo, r.Desfecho);
        return r;
    }

    public void Dispose() => _http.Dispose();
}
