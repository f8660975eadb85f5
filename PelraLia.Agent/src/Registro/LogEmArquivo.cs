using Microsoft.Extensions.Logging;

namespace PelraLia.Agent.Registro;

/// <summary>
/// O registro do Conector num arquivo (<c>conector.log</c>, na pasta dada) que o
/// suporte abre: o Conector não tem console em que se veria um <c>LogError</c>.
/// </summary>
public sealed class LogEmArquivo : ILoggerProvider
{
    /// <summary>1 MiB; passou disso, o arquivo gira.</summary>
    private const long Limite = 1024 * 1024;

    private readonly string _arquivo;
    private readonly Lock _trava = new();

    public LogEmArquivo(string pasta) => _arquivo = Path.Combine(pasta, "conector.log");

    public ILogger CreateLogger(string categoryName) => new Registrador(this, categoryName);

    public void Dispose() { }

    /// <summary>
    /// The lock serializes writers from every logger, so a rotation can never run between another
    /// thread's size check and its append.
    /// </summary>
    private void Escrever(string linha)
    {
        using var _ = _trava.EnterScope();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_arquivo)!);
            var atual = new FileInfo(_arquivo);
            // Uma girada só, para o registro não encher o disco.
            if (atual.Exists && atual.Length > Limite)
                File.Move(_arquivo, _arquivo + ".1", overwrite: true);
            File.AppendAllText(_arquivo, linha + Environment.NewLine);
        }
        catch (IOException)
        {
            // Sem disco para o registro não derruba a loja: o registro não é o TEF.
        }
    }

    private sealed class Registrador(LogEmArquivo dono, string categoria) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Framework categories starting with "Microsoft" log only Warning and above, so routine
        /// host chatter stays out of the support file.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel >= (categoria.StartsWith("Microsoft", StringComparison.Ordinal)
                ? LogLevel.Warning
                : LogLevel.Information);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            // The timestamp carries its offset, and the level is padded to 11 so the message
            // column lines up ("Information" is 11 characters).
            var linha = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {logLevel,-11} {formatter(state, exception)}";
            if (exception != null)
                linha += " | " + exception.GetType().Name + ": " + exception.Message;
            dono.Escrever(linha);
        }
    }
}
