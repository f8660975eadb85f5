// Stand-in for the serial ports of the Windows computer (Balanca/PortasSeriaisDoWindows.cs): this machine has no
// serial port, and System.IO.Ports cannot open a pseudo-terminal. It lists one port, COM1. The port it opens is
// a scale of the protocol chosen in balanca.json (e.g. {"porta":"COM1","protocolo":"TOLEDO"}): BalancaSerial
// writes and reads the protocol's real frames as bytes, so LeitorDeQuadros and the protocols run as on a scale.
//   TOLEDO   answers each ENQ with STX weight ETX: "01250" (5 digits at the configured decimal places),
//            "N00300" negative, "IIIII" unstable, "SSSSS" above capacity.
//   FILIZOLA sends a line every 100 ms on its own: "ST,GS,+    1.250kg", "US,…" unstable, "OL,…" above capacity.
// The weight is the text file balanca.txt in the data folder, read anew for every frame: a number in kg
// ("1.250" or "1,250"; "0" is zero, "-0.300" negative), or "instavel 1.250" (unstable), or "acima" (above
// capacity). With no file, an empty one or one that is none of these, the scale sends nothing.
using System.Globalization;
using System.Text;
using System.Threading.Channels;

namespace PelraLia.Agent.Balanca;

public sealed class PortasSeriaisSimuladas : IPortasSeriais
{
    /// <summary>A única porta deste computador.</summary>
    public const string Porta = "COM1";

    /// <summary>O arquivo do peso, na pasta de dados.</summary>
    public const string ArquivoDoPeso = "balanca.txt";

    private readonly string _arquivo;

    public PortasSeriaisSimuladas(ConfiguracaoDoAgente configuracao)
    {
        _arquivo = Path.Combine(configuracao.PastaDeDados, ArquivoDoPeso);
    }

    public IReadOnlyList<string> Listar() => [Porta];

    public IPortaSerial Abrir(ConfiguracaoDaBalanca balanca)
    {
        if (!string.Equals(balanca.Porta, Porta, StringComparison.OrdinalIgnoreCase))
            throw new FalhaDaBalanca("scale_unavailable",
                $"a porta {balanca.Porta} deste computador não abriu: só existe a {Porta}");
        return new BalancaNaPorta(balanca, _arquivo);
    }

    /// <summary>O que a balança está mostrando no prato.</summary>
    private enum Mostrador { Peso, Instavel, Acima }

    /// <summary>A porta aberta, com a balança do outro lado do cabo.</summary>
    private sealed class BalancaNaPorta(ConfiguracaoDaBalanca balanca, string arquivo) : IPortaSerial
    {
        /// <summary>De quanto em quanto tempo a balança contínua manda o peso.</summary>
        private const int IntervaloMs = 100;

        private const byte Stx = 0x02, Etx = 0x03, Enq = 0x05;

        private readonly bool _continua = balanca.Protocolo == ProtocolosDaBalanca.Filizola;

        /// <summary>Os bytes que a balança mandou e ainda não foram lidos.</summary>
        private readonly Channel<byte> _linha = Channel.CreateUnbounded<byte>();

        public async Task<int> LerAsync(byte[] destino, CancellationToken cancelamento)
        {
            // A contínua manda um quadro a cada intervalo, sem ninguém pedir.
            if (_continua && !_linha.Reader.TryPeek(out _))
            {
                await Task.Delay(IntervaloMs, cancelamento);
                Mandar();
            }

            var lidos = 0;
            destino[lidos++] = await _linha.Reader.ReadAsync(cancelamento);
            while (lidos < destino.Length && _linha.Reader.TryRead(out var b))
                destino[lidos++] = b;
            return lidos;
        }

        public Task EscreverAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancelamento)
        {
            // A Toledo responde ao ENQ com o peso daquele instante.
            if (!_continua && bytes.Span.Contains(Enq))
                Mandar();
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            _linha.Writer.TryComplete();
            return ValueTask.CompletedTask;
        }

        private void Mandar()
        {
            if (Ler() is not { } lido)
                return;
            var quadro = _continua ? QuadroContinuo(lido.Mostrador, lido.Kg) : QuadroToledo(lido.Mostrador, lido.Kg);
            foreach (var b in quadro)
                _linha.Writer.TryWrite(b);
        }

        /// <summary>STX, o peso em 5 dígitos nas casas configuradas (ou a marca), ETX.</summary>
        private byte[] QuadroToledo(Mostrador mostrador, decimal kg)
        {
            var digitos = ((long)Math.Round(Math.Abs(kg) * (decimal)Math.Pow(10, Math.Clamp(balanca.CasasDecimais, 0, 3))))
                .ToString("D5", CultureInfo.InvariantCulture);
            var texto = mostrador switch
            {
                Mostrador.Instavel => "IIIII",
                Mostrador.Acima => "SSSSS",
                _ => kg < 0 ? "N" + digitos : digitos,
            };
            return [Stx, .. Encoding.ASCII.GetBytes(texto), Etx];
        }

        /// <summary>Uma linha: a marca (ST, US ou OL), GS e o peso em kg com sinal.</summary>
        private static byte[] QuadroContinuo(Mostrador mostrador, decimal kg)
        {
            var marca = mostrador switch { Mostrador.Instavel => "US", Mostrador.Acima => "OL", _ => "ST" };
            var peso = Math.Abs(kg).ToString("0.000", CultureInfo.InvariantCulture).PadLeft(9);
            return Encoding.ASCII.GetBytes($"{marca},GS,{(kg < 0 ? '-' : '+')}{peso}kg\r\n");
        }

        /// <summary>O que o arquivo do peso diz agora; nulo quando a balança fica muda.</summary>
        private (Mostrador Mostrador, decimal Kg)? Ler()
        {
            string texto;
            try
            {
                texto = File.ReadAllText(arquivo).Trim().ToLowerInvariant();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return null;
            }

            if (texto == "acima")
                return (Mostrador.Acima, 0);

            var mostrador = Mostrador.Peso;
            foreach (var marca in new[] { "instavel", "instável" })
            {
                if (texto.StartsWith(marca, StringComparison.Ordinal))
                {
                    mostrador = Mostrador.Instavel;
                    texto = texto[marca.Length..].Trim();
                }
            }

            return decimal.TryParse(texto.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var kg)
                ? (mostrador, kg)
                : null;
        }
    }
}
