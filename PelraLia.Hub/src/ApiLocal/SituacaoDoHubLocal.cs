using PelraLia.Hub.Comum;

namespace PelraLia.Hub.ApiLocal;

/// <summary>O que o PDV precisa saber do <c>PelraLia.Hub</c> local, em uma leitura só.</summary>
/// <remarks>
/// Imutável: o estado vivo mora no host, este registro só documenta a forma.
/// </remarks>
public sealed record SituacaoDoHubLocal
{
    /// <summary>Em que patamar de confiança o Hub está.</summary>
    public required EstadoDoHubLocal Estado { get; init; }

    /// <summary>Quem esta instância é para a nuvem; ausente enquanto não houver identidade.</summary>
    public IdentidadeDoHub? Identidade { get; init; }

    /// <summary>Versão corrente do conector.</summary>
    public required string VersaoDoConector { get; init; }

    /// <summary>Versão do protocolo da aplicação que este Hub fala e publica ao se anunciar.</summary>
    public int Protocolo { get; init; } = 1;

    /// <summary>Menor versão do protocolo da aplicação que ainda atende aos endpoints, publicada ao se anunciar.</summary>
    public int ProtocoloMinimo { get; init; } = 1;

    /// <summary>
    /// Diferença do relógio do servidor contra o deste computador.
    /// <c>null</c> até a primeira medição.
    /// </summary>
    public TimeSpan? Desvio { get; init; }

    /// <summary>Horário local em que <see cref="Desvio"/> foi medida; <c>null</c> sem medição.</summary>
    public DateTimeOffset? DesvioMedidoEm { get; init; }

    /// <summary>De qual provedor este Hub está falando; <c>null</c> antes da primeira leitura.</summary>
    public string? Provedor { get; init; }

    /// <summary>A situação de TEF do provedor; <c>UNKNOWN</c> até a primeira leitura.</summary>
    public string SituacaoDoProvedor { get; init; } = "UNKNOWN";

    /// <summary>O que ainda espera a nuvem: comandos sem ack, comandos mortos e tentativas desconhecidas; <c>null</c> quando não se sabe.</summary>
    public PendenciasDoHub? Pendencias { get; init; }

    /// <summary>Por que uma operação TEF não pôde rodar agora; vazia quando pode.</summary>
    public required IReadOnlyList<MotivoDeTefIndisponivel> Motivos { get; init; }

    /// <summary>O que sobrou de uma execução anterior que terminou sem fechar depois do pagamento; <c>null</c> quando não há nada.</summary>
    public SituacaoDoHubAnterior? HubAnterior { get; init; }
}

/// <summary>O que sobrou de uma execução anterior que terminou sem fechar, para a tela poder avisar o caixa antes de ele tentar vender.</summary>
/// <param name="RegistrosAConferir">Quantos pagamentos já confirmados sem certeza de terem virado documento fiscal neste caixa.</param>
/// <param name="JournalIlegivel">Se o histórico existia mas não pôde ser lido.</param>
public sealed record SituacaoDoHubAnterior(int RegistrosAConferir, bool JournalIlegivel)
{
    /// <summary>Há algo a conferir antes de aceitar venda TEF neste caixa.</summary>
    public bool TemOQueConferir => RegistrosAConferir > 0 || JournalIlegivel;
}
