namespace PelraLia.Hub.Sincronizacao;

/// <summary>
/// Os comandos de TEF do contrato v1. A nuvem espelha; o dinheiro passa pelo Hub.
/// </summary>
public static class TiposDeComando
{
    public const string TefIniciar = "tef.iniciar";
    public const string TefConcluir = "tef.concluir";
    public const string TefCancelamentoIniciar = "tef.cancelamento.iniciar";
    public const string TefCancelamentoConcluir = "tef.cancelamento.concluir";

    /// <summary>
    /// Not an "iniciar" command, so it takes no accept-or-refuse outcome.
    /// </summary>
    public const string TefPendenciaResolver = "tef.pendencia.resolver";

    /// <summary>
    /// Verdadeiro so para <c>tef.iniciar</c> e <c>tef.cancelamento.iniciar</c>.
    /// </summary>
    public static bool EhIniciar(string tipo) => tipo is TefIniciar or TefCancelamentoIniciar;

    /// <summary>
    /// Any new command type has to be added here as well as declared above.
    /// </summary>
    public static readonly IReadOnlyList<string> Todos = [TefIniciar, TefConcluir, TefCancelamentoIniciar, TefCancelamentoConcluir, TefPendenciaResolver];
}
