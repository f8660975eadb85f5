namespace PelraLia.Hub.Tef;

/// <summary>
/// Como uma venda por cartão acabou, do ponto de vista do operador do PDV.
///
/// <see cref="Desconhecida"/> vale para a tentativa presa num estado de cobrança TEF sem resposta
/// confirmada.
/// </summary>
public enum DesfechoTef
{
    /// <summary>
    /// FailedNoEffect and Unknown in the state machine correspond by name to FalhaSemEfeito and
    /// Desconhecida here.
    /// </summary>
    Aprovada,
    Negada,
    Cancelada,
    FalhaSemEfeito,
    Desconhecida,
}
