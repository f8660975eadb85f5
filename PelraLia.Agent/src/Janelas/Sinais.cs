using System.Threading;

namespace PelraLia.Agent.Janelas;

/// <summary>
/// Sinais entre a janela e o Conector: avisa para abrir, escuta os avisos e manda parar. Nomes
/// <c>Local\</c>, para a instalação recém-feita ver os avisos da anterior.
/// </summary>
public static class Sinais
{
    public const string AbrirPainel = @"Local\ZaldaNia.AbrirPainel";
    public const string Sair = @"Local\ZaldaNia.Sair";

    /// <summary>Avisa o processo que escuta pelo sinal. <c>false</c> se não houver nenhum.</summary>
    public static bool Avisar(string nome)
    {
        // Returns false when no process has created the event, so callers can tell that nobody is
        // listening.
        if (!EventWaitHandle.TryOpenExisting(nome, out var evento)) return false;
        // The event is auto-reset, so one Set wakes a single waiting callback and then resets
        // itself.
        using (evento) evento.Set();
        return true;
    }

    /// <summary>Chama <paramref name="aoReceber"/> cada vez que alguém avisar. Para quando descartar.</summary>
    public static IDisposable Escutar(string nome, Action aoReceber)
    {
        // Creating the named event opens it if it already exists, so a second listener on the same
        // name shares the same event.
        var evento = new EventWaitHandle(false, EventResetMode.AutoReset, nome);
        // A timeout of -1 waits forever, and executeOnlyOnce false keeps the wait registered, so
        // the callback fires on every signal until disposed.
        var espera = ThreadPool.RegisterWaitForSingleObject(evento, (_, _) => aoReceber(), null, -1, false);
        return new Escuta(evento, espera);
    }

    private sealed class Escuta(EventWaitHandle evento, RegisteredWaitHandle espera) : IDisposable
    {
        public void Dispose()
        {
            // Waiting on this event makes Dispose wait up to 2 seconds for a callback already
            // running to finish before the handle is closed.
            using var enfim = new ManualResetEvent(false);
            if (espera.Unregister(enfim)) enfim.WaitOne(TimeSpan.FromSeconds(2));
            evento.Dispose();
        }
    }
}
