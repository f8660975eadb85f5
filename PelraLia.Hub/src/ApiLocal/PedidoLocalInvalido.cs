namespace PelraLia.Hub.ApiLocal;

/// <summary>A venda não pôde ser aceita antes de virar comando: algum dado não seria confiável.</summary>
public sealed class PedidoLocalInvalido : Exception
{
    public PedidoLocalInvalido(string codigo, IReadOnlyList<string> problemas)
        : base(string.Join("; ", problemas))
    {
        Codigo = codigo;
        Problemas = problemas;
    }

    /// <summary>Código que o PDV precisa reconhecer para mostrar a mensagem certa ao caixa.</summary>
    public string Codigo { get; }

    /// <summary>O que o PDV precisa mostrar ao caixa.</summary>
    public IReadOnlyList<string> Problemas { get; }
}
