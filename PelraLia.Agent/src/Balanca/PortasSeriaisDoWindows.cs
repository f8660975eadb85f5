using System.IO.Ports;

namespace PelraLia.Agent.Balanca;

/// <summary>
/// As portas seriais do Windows, pelo <see cref="SerialPort"/> do .NET:
/// 8 bits, sem paridade, 1 stop.
/// </summary>
public sealed class PortasSeriaisDoWindows : IPortasSeriais
{
    /// <summary>
    /// As portas do computador, sem repetir e em ordem; vazio quando o
    /// Windows nega a lista.
    /// </summary>
    public IReadOnlyList<string> Listar()
    {
        try
        {
            // Port names can repeat in the list, so they are deduplicated and sorted ignoring
            // case.
            return SerialPort.GetPortNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Abre a porta com 8 bits, sem paridade e 1 stop, com timeout de
    /// 500 ms. Falhou: <c>scale_unavailable</c>.
    /// </summary>
    public IPortaSerial Abrir(ConfiguracaoDaBalanca balanca)
    {
        SerialPort? serial = null;
        try
        {
            // DTR and RTS are raised because some scales send nothing until those lines are up.
            // A port name or speed the constructor refuses fails like a port that did not open.
            serial = new SerialPort(balanca.Porta, balanca.Velocidade, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 500,
                WriteTimeout = 500,
                DtrEnable = true,
                RtsEnable = true,
            };
            serial.Open();
            // O lixo que a balanca deixou de um peso anterior nao pode virar o peso de hoje.
            serial.DiscardInBuffer();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or InvalidOperationException)
        {
            // A port that failed to open is disposed here, since the caller never gets it.
            serial?.Dispose();
            throw new FalhaDaBalanca("scale_unavailable",
                $"a porta {balanca.Porta} deste computador não abriu: {e.Message}");
        }
        return new PortaSerialDoWindows(serial);
    }

    /// <summary>
    /// A porta aberta: a leitura espera os bytes chegarem na fila, olhando de
    /// tempos em tempos, sem prender a thread.
    /// </summary>
    private sealed class PortaSerialDoWindows(SerialPort serial) : IPortaSerial, IAsyncDisposable
    {
        /// <summary>O intervalo entre as olhadas na fila da porta.</summary>
        private const int EntreOlhadasMs = 15;

        public async Task<int> LerAsync(byte[] destino, CancellationToken cancelamento)
        {
            while (true)
            {
                cancelamento.ThrowIfCancellationRequested();
                // Polling the byte count avoids a blocking read that would ignore the cancellation
                // token.
                var disponiveis = serial.BytesToRead;
                if (disponiveis > 0)
                    return serial.Read(destino, 0, Math.Min(destino.Length, disponiveis));
                await Task.Delay(EntreOlhadasMs, cancelamento);
            }
        }

        public Task EscreverAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancelamento)
            => serial.BaseStream.WriteAsync(bytes, cancelamento).AsTask();

        public ValueTask DisposeAsync()
        {
            try
            {
                // Disposing a port whose device was unplugged can throw IOException, which is
                // swallowed so closing never fails the weighing.
                serial.Dispose();
            }
            catch (IOException)
            {
                // Fechar a porta de um aparelho ja sumido da mesa.
            }
            return ValueTask.CompletedTask;
        }
    }
}
