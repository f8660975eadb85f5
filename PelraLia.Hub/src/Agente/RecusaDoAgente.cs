namespace PelraLia.Hub.Agente;

/// <summary>
/// Uma recusa do Agente, com o código e a mensagem.
/// </summary>
public sealed class RecusaDoAgente(string codigo, string mensagem) : Exception(mensagem)
{
    /// <summary>
    /// The protocol's refusal code; the message goes to Exception.Message.
    /// </summary>
    public string Codigo { get; } = codigo;
}
