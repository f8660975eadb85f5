using System.Globalization;
using System.Text;

namespace PelraLia.Agent.Balanca;

/// <summary>
/// Protocolo Toledo serial: a balança responde ao pedido de peso com um quadro
/// entre STX e ETX; marcas de instabilidade, capacidade e negativo vêm em texto
/// dentro do quadro.
/// </summary>
public sealed class ProtocoloToledo : LeitorDeQuadros
{
    // O pedido de peso da Toledo: um ENQ.
    private static readonly byte[] PedidoDePeso = [Enq];

    /// <summary>
    /// The number of decimal places only matters when a frame has no separator of its own; the base
    /// class keeps it between 0 and 3.
    /// </summary>
    public ProtocoloToledo(int casasDecimais) : base(casasDecimais) { }

    public override string Nome => ProtocolosDaBalanca.Toledo;

    public override ReadOnlyMemory<byte> Solicitacao => PedidoDePeso;

    /// <summary>
    /// A Toledo frame is always read with firm set, so a plain reading is final as soon as it
    /// arrives.
    /// </summary>
    protected override int RepeticoesParaEstabilizar => 1;

    protected override string? Proximo()
    {
        // Looks for the first STX. Anything before it is line noise left over from earlier frames.
        var inicio = -1;
        for (var k = 0; k < Guardados.Count && inicio < 0; k++)
            if (Guardados[k] == Stx) inicio = k;
        if (inicio < 0)
        {
            // With no STX anywhere, nothing kept can ever begin a frame, so the whole buffer is
            // dropped.
            Descartar(Guardados.Count);
            return null;
        }

        for (var k = inicio + 1; k < Guardados.Count; k++)
            if (Guardados[k] == Etx) return Consumir(k + 1, inicio + 1, k - inicio - 1);

        // An open frame is kept from its STX onward to wait for its ETX, and only the noise in
        // front of it is dropped.
        if (inicio > 0) Descartar(inicio);
        return null;
    }

    protected override QuadroLido? Interpretar(string texto) => Digitos(texto, firme: true);
}

/// <summary>
/// Protocolo serial contínuo: a balança manda o peso por conta própria, um quadro
/// por linha. Com vírgulas, o primeiro campo é OL (acima da capacidade), US
/// (instável) ou ST (estável) e o último campo com dígitos é o peso, em gramas
/// quando termina em g; sem vírgulas, o quadro é lido como dígitos.
/// </summary>
public sealed class ProtocoloContinuo : LeitorDeQuadros
{
    public ProtocoloContinuo(int casasDecimais) : base(casasDecimais) { }

    public override string Nome => ProtocolosDaBalanca.Filizola;

    // Esta balança manda o peso por conta própria o tempo todo; nunca há um pedido a fazer para ela.
    public override ReadOnlyMemory<byte> Solicitacao => ReadOnlyMemory<byte>.Empty;

    /// <summary>
    /// A continuous frame has no firm mark of its own, so the same weight has to arrive three times
    /// in a row before it counts as stable.
    /// </summary>
    protected override int RepeticoesParaEstabilizar => 3;

    protected override string? Proximo()
    {
        for (var k = 0; k < Guardados.Count; k++)
        {
            // ETX, LF or CR ends a frame. For CR LF, the second terminator makes an empty frame,
            // which Alimentar skips.
            if (Guardados[k] is Etx or 0x0A or 0x0D)
            {
                var inicio = 0;
                // The frame starts after the last STX before the terminator. With no STX it starts
                // at the beginning of the buffer.
                for (var j = k - 1; j >= 0; j--)
                    if (Guardados[j] == Stx) { inicio = j + 1; break; }
                return Consumir(k + 1, inicio, k - inicio);
            }
        }
        return null;
    }

    protected override QuadroLido? Interpretar(string texto)
    {
        // A frame without commas goes through the common digit reader and gets no firmness of its
        // own.
        if (!texto.Contains(','))
            return Digitos(texto, firme: null);

        var campos = texto.Split(',', StringSplitOptions.TrimEntries);
        // The weight is the last field that has a digit.
        var numero = campos.LastOrDefault(c => c.Any(char.IsAsciiDigit));
        // "kg" also ends in g, so it is ruled out here. Otherwise kilograms would be divided by
        // 1000.
        var emGramas = numero is not null
                       && numero.EndsWith("g", StringComparison.OrdinalIgnoreCase)
                       && !numero.EndsWith("kg", StringComparison.OrdinalIgnoreCase);
        // Grams are parsed with 0 places, so "1250g" gives 1250 before the gram conversion;
        // kilograms without a separator take the configured places, as in the digit frames.
        var valor = numero is null ? null : Numero(numero, emGramas ? 0 : null);
        // Example: "US,1250g" gives 1.250 unstable, while "ST,1.250kg" gives 1.250 stable.
        var peso = valor is { } v
            ? decimal.Round(emGramas ? v / 1000 : v, 3, MidpointRounding.AwayFromZero)
            : 0;

        // Any other first field gives null, and so does an ST frame with no number. Such frames
        // are dropped without touching the stability count.
        return campos[0].ToUpperInvariant() switch
        {
            "OL" => new(texto, 0, EstadoDaPesagem.AcimaDaCapacidade, null),
            "US" => new(texto, peso, null, false),
            "ST" when valor is not null => new(texto, peso, null, true),
            _ => null,
        };
    }
}

/// <summary>Base dos protocolos seriais: separa o ruído da linha em quadros de texto e interpreta cada um.</summary>
public abstract class LeitorDeQuadros : IProtocoloDeBalanca
{
    protected const byte Stx = 0x02, Etx = 0x03, Enq = 0x05;

    /// <summary>Teto do que fica guardado à espera de um quadro que talvez nunca feche.</summary>
    private const int BufferNoMaximo = 1024;

    private readonly List<byte> _buffer = new();
    private decimal? _ultimoValor;
    private int _repeticoes;

    /// <summary>
    /// Only 0 to 3 places are allowed, which matches the rounding to 3 places in Numero.
    /// </summary>
    protected LeitorDeQuadros(int casasDecimais)
        => CasasDecimais = Math.Clamp(casasDecimais, 0, 3);

    public abstract string Nome { get; }

    public abstract ReadOnlyMemory<byte> Solicitacao { get; }

    /// <summary>Casas decimais do peso bruto, configuradas pela instalação.</summary>
    protected int CasasDecimais { get; }

    /// <summary>Leituras necessárias para dar a balança como estável sem marca própria.</summary>
    protected abstract int RepeticoesParaEstabilizar { get; }

    /// <summary>Retira o próximo quadro completo do buffer; nulo quando não há um.</summary>
    protected abstract string? Proximo();

    /// <summary>Interpreta um quadro já dissociado do ruído de linha.</summary>
    protected abstract QuadroLido? Interpretar(string texto);

    public IReadOnlyList<Pesagem> Alimentar(ReadOnlySpan<byte> bytes)
    {
        _buffer.AddRange(bytes);
        // Only the newest 1024 bytes are kept, so a frame that never closes cannot grow the buffer
        // without limit.
        if (_buffer.Count > BufferNoMaximo)
            _buffer.RemoveRange(0, _buffer.Count - BufferNoMaximo);

        var leituras = new List<Pesagem>();
        // Each successful Proximo removes bytes from the buffer, so this loop always ends.
        while (Proximo() is { } quadro)
        {
            // An empty frame, such as the one between CR and LF, is skipped before it reaches
            // Interpretar.
            if (quadro.Length == 0) continue;
            if (Interpretar(quadro) is { } lido) leituras.Add(Decidir(lido));
        }
        return leituras;
    }

    /// <summary>Os bytes ainda não descartados, do mais antigo para o mais novo.</summary>
    protected IReadOnlyList<byte> Guardados => _buffer;

    /// <summary>Tira os bytes de um quadro completo do buffer e devolve os de dentro, sem o ruído.</summary>
    protected string Consumir(int quantos, int inicio, int tamanho)
    {
        // The text is read before the removal, because inicio and tamanho are offsets into the
        // bytes that are about to go.
        var quadro = Texto(_buffer.GetRange(inicio, tamanho));
        _buffer.RemoveRange(0, quantos);
        return quadro;
    }

    /// <summary>Descarta os bytes mais antigos do buffer.</summary>
    protected void Descartar(int quantos) => _buffer.RemoveRange(0, quantos);

    /// <summary>Só os caracteres imprimíveis, para que ruído de linha não vire parte do peso.</summary>
    internal static string Texto(IEnumerable<byte> bytes)
    {
        var texto = Encoding.ASCII.GetString(bytes.ToArray());
        var sb = new StringBuilder(texto.Length);
        foreach (var c in texto)
            if (!char.IsControl(c)) sb.Append(c);
        // Control bytes are dropped and spaces are trimmed, so noise on the line cannot become
        // part of the weight.
        return sb.ToString().Trim();
    }

    /// <summary>Decide o estado da pesagem a partir do quadro lido.</summary>
    /// <remarks>
    /// Uma marca do quadro vale por si, e só o negativo traz o peso. Instável zera a contagem
    /// de estabilização; sem marca de firmeza, o mesmo peso tem de se repetir até a balança
    /// ser dada como estável.
    /// </remarks>
    private Pesagem Decidir(QuadroLido quadro)
    {
        // A marked frame restarts the count, so the readings after a mark have to repeat again
        // from the start.
        if (quadro.Marcado is { } marca)
        {
            Recomecar();
            return new(marca == EstadoDaPesagem.Negativo ? quadro.Valor : 0, marca, quadro.Bruto);
        }

        var estado = quadro.Valor < 0 ? EstadoDaPesagem.Negativo
            : quadro.Valor == 0 ? EstadoDaPesagem.Zero
            : EstadoDaPesagem.Estavel;

        if (quadro.Firme == false)
        {
            Recomecar();
            return new(quadro.Valor, EstadoDaPesagem.Instavel, quadro.Bruto);
        }

        // A firm frame is returned as is and leaves the repetition count alone.
        if (quadro.Firme == true) return new(quadro.Valor, estado, quadro.Bruto);

        // Sem marca firme: conta as leituras do mesmo peso para dar como estável.
        if (_ultimoValor != quadro.Valor)
        {
            _ultimoValor = quadro.Valor;
            _repeticoes = 1;
            return new(quadro.Valor, EstadoDaPesagem.Instavel, quadro.Bruto);
        }

        _repeticoes++;
        return _repeticoes >= RepeticoesParaEstabilizar
            ? new(quadro.Valor, estado, quadro.Bruto)
            : new(quadro.Valor, EstadoDaPesagem.Instavel, quadro.Bruto);
    }

    private void Recomecar()
    {
        _ultimoValor = null;
        _repeticoes = 0;
    }

    /// <summary>
    /// Valor do peso como veio: os dígitos ASCII na ordem, negativo quando há um sinal
    /// de menos, e a primeira vírgula ou ponto depois de um dígito como separador decimal.
    /// Sem separador na própria leitura, as casas decimais dizem onde fica a vírgula.
    /// </summary>
    protected decimal? Numero(string texto, int? casas = null)
    {
        // A minus sign anywhere in the text makes the value negative, even when it is not next to
        // the digits.
        var negativo = texto.Contains('-');
        var dígitos = new StringBuilder();
        var teveVírgula = false;

        foreach (var c in texto)
        {
            if (char.IsAsciiDigit(c))
                dígitos.Append(c);
            else if ((c == ',' || c == '.') && !teveVírgula && dígitos.Length > 0)
            {
                teveVírgula = true;
                dígitos.Append('.');
            }
        }

        var número = dígitos.ToString();
        if (número.Length == 0) return null;

        if (!decimal.TryParse(número, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var bruto))
            return null;

        // Example: "00125" with 2 places becomes 1.25. With a separator already in the text, the
        // configured places are not applied.
        if (!teveVírgula && (casas ?? CasasDecimais) > 0)
            bruto /= (decimal)Math.Pow(10, casas ?? CasasDecimais);

        bruto = decimal.Round(bruto, 3, MidpointRounding.AwayFromZero);
        return negativo ? -bruto : bruto;
    }

    /// <summary>O que o quadro diz sobre o estado da pesagem: instável, acima da capacidade ou negativo.</summary>
    protected static EstadoDaPesagem? Marcador(string texto)
    {
        var marcas = texto.ToUpperInvariant();
        if (marcas.Contains('I')) return EstadoDaPesagem.Instavel;
        if (marcas.Contains('S')) return EstadoDaPesagem.AcimaDaCapacidade;
        if (marcas.Contains('N')) return EstadoDaPesagem.Negativo;
        return null;
    }

    /// <summary>Quadro de dígitos comum: número e marcas de estado no próprio texto.</summary>
    protected QuadroLido? Digitos(string texto, bool? firme)
    {
        var marca = Marcador(texto);
        if (marca is { } estado)
        {
            if (estado == EstadoDaPesagem.Negativo)
            {
                var numero = Numero(texto) ?? 0;
                // The value is forced negative whether or not the frame itself has a minus sign.
                return new(texto, -Math.Abs(numero), EstadoDaPesagem.Negativo, null);
            }

            return new(texto, 0, estado, null);
        }

        if (Numero(texto) is not { } peso) return null;
        return new(texto, peso, null, firme);
    }
}
