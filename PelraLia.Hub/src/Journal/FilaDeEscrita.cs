using System.Collections.Concurrent;

namespace PelraLia.Hub.Journal;

/// <summary>
/// Um trabalho por vez, numa thread só dela: a conexão do journal não é segura a thread, e
/// é esta fila que a divide entre quem escreve e quem lê.
/// </summary>
internal sealed class FilaDeEscrita : IDisposable
{
    private readonly BlockingCollection<Action> _trabalhos = new();
    private readonly Thread _thread;
    private readonly string _nome;

    public FilaDeEscrita(string nome)
    {
        _nome = nome;
        _thread = new Thread(Rodar) { Name = nome, IsBackground = true };
        _thread.Start();
    }

    /// <summary>
    /// The task completes off the queue's thread, so an awaiting caller never continues on it and
    /// never holds up the next work item. A failure of the work faults the task, not the queue.
    /// </summary>
    /// <exception cref="ObjectDisposedException">a fila já foi descartada.</exception>
    public Task<T> Enfileirar<T>(Func<T> trabalho)
    {
        var tarefa = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            _trabalhos.Add(() =>
            {
                try { tarefa.SetResult(trabalho()); }
                catch (Exception ex) { tarefa.SetException(ex); }
            });
        }
        catch (InvalidOperationException)
        {
            throw new ObjectDisposedException(_nome);
        }
        return tarefa.Task;
    }

    private void Rodar()
    {
        foreach (var trabalho in _trabalhos.GetConsumingEnumerable())
            trabalho();
    }

    /// <summary>
    /// What is already queued still runs; only then does this return, so the owner can close the
    /// connection behind it. Called from a work item itself, it does not wait for its own thread.
    /// </summary>
    public void Dispose()
    {
        _trabalhos.CompleteAdding();
        if (Thread.CurrentThread != _thread)
            _thread.Join();
    }
}
