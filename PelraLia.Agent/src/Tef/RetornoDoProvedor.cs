namespace PelraLia.Agent.Tef;

// Espelha o `record RetornoDoProvedor` do adapter Node — mesma pergunta de sempre: a CHAMADA funcionou?
// Separar isso do `Desfecho` é igual ao lado Node: `Situacao` fala do TRANSPORTE da chamada (adapter → TEF),
// `Desfecho` fala do RESULTADO da operação (cliente pagou, declinou, desistiu) — ortogonais por construção.
public sealed record RetornoDoProvedor
{
    /// <summary>
    /// Situacao is the only required field, so a failed call can be represented without any
    /// Desfecho or Resultado.
    /// </summary>
    public required SituacaoDaChamada Situacao { get; init; }
    public TipoDoRetornoTef? Tipo { get; init; }
    public DesfechoTef? Desfecho { get; init; }
    public ResultadoTef? Resultado { get; init; }
    /// <summary>
    /// A physical-device cancellation later finds the original sale through this id.
    /// </summary>
    public string? IdDaInteracao { get; init; }
    public int? StatusHttp { get; init; }
    public string? Detalhe { get; init; }
}
