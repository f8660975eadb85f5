namespace PelraLia.Agent.Balanca;

/// <summary>Estado do peso lido.</summary>
public enum EstadoDaPesagem { Estavel, Instavel, Zero, Negativo, AcimaDaCapacidade }

/// <summary>Portas seriais que este computador tem, e como abrir a da balança.</summary>
public interface IPortasSeriais
{
    /// <summary>
    /// The names of the serial ports on this computer.
    /// </summary>
    IReadOnlyList<string> Listar();
    /// <summary>
    /// Opens the port that the given scale configuration points to.
    /// </summary>
    IPortaSerial Abrir(ConfiguracaoDaBalanca balanca);
}

/// <summary>Uma porta serial aberta.</summary>
public interface IPortaSerial : IAsyncDisposable
{
    /// <summary>
    /// Returns how many bytes were written into destino.
    /// </summary>
    Task<int> LerAsync(byte[] destino, CancellationToken cancelamento);
    Task EscreverAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancelamento);
}

/// <summary>Lê o que uma balança serial manda, em bytes, e diz se já dá para interpretar.</summary>
/// <remarks>Cada balança conversa de um jeito; a leitura é sempre só bytes até aqui em cima.</remarks>
public interface IProtocoloDeBalanca
{
    string Nome { get; }

    /// <summary>O que esta balança precisa receber para mandar o seu peso, quando a balança responde quando alguém lhe pergunta. Vazio quando ela manda o peso por conta própria o tempo todo.</summary>
    ReadOnlyMemory<byte> Solicitacao { get; }

    /// <summary>Olha os bytes que chegaram e, quando já temos uma leitura inteira, diz qual é.</summary>
    IReadOnlyList<Pesagem> Alimentar(ReadOnlySpan<byte> bytes);
}

/// <summary>Um quadro já separado do ruído da linha, ainda sem decidir o estado da pesagem.</summary>
public sealed record QuadroLido(
    string Bruto,
    decimal Valor,
    EstadoDaPesagem? Marcado,
    bool? Firme);

/// <summary>O que toda balança precisa saber fazer para este sistema: me dar um peso quando alguém pede.</summary>
public interface IBalanca
{
    /// <summary>A configuração que este computador tem escolhida; pode não ter nenhuma.</summary>
    ConfiguracaoDaBalanca? Configurada { get; }

    /// <summary>
    /// Avisa a balança, se for preciso, e espera, até acabar o prazo, o peso dela ou
    /// nenhum peso.
    /// </summary>
    Task<Pesagem?> PesarAsync(TimeSpan espera, CancellationToken cancelamento);
}
