namespace PelraLia.Agent.Impressao;

/// <summary>Falha ao imprimir, com um codigo estavel e a mensagem para quem usa.</summary>
public sealed class FalhaDeImpressao : Exception
{
    /// <summary>
    /// The code goes to callers as a stable key; the message is free text for the user.
    /// </summary>
    public FalhaDeImpressao(string codigo, string mensagem) : base(mensagem)
    {
        Codigo = codigo;
    }

    public string Codigo { get; }
}
