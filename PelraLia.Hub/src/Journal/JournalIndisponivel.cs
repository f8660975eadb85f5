namespace PelraLia.Hub.Journal;

/// <summary>
/// O journal do Hub não abriu ou não serve mais; <see cref="Motivo"/> diz por quê.
/// </summary>
public sealed class JournalIndisponivel(MotivoDoJournal motivo, string mensagem, Exception? causa = null)
    : Exception(mensagem, causa)
{
    public MotivoDoJournal Motivo { get; } = motivo;
}
