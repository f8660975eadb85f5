namespace PelraLia.Agent.Tef;

/// <summary>
/// O Hub recusou o resultado de uma venda; <see cref="Codigo"/> traz o código da recusa.
/// </summary>
public sealed class RecusaDoResultadoPeloHub : Exception
{
    public RecusaDoResultadoPeloHub(string codigo, string mensagem) : base(mensagem) => Codigo = codigo;

    public string Codigo { get; }

    /// <summary>
    /// Compares exactly, case-sensitive, against the code string the Hub sends.
    /// </summary>
    public bool HubNaoConheceAOrdem => Codigo == "not_found";
}
