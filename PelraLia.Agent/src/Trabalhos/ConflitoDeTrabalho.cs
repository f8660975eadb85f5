namespace PelraLia.Agent.Trabalhos;

/// Lançada quando o índice único ``(Impressora, HashDoPedido)`` já tem este documento: 1 trabalho por
/// produção é a regra, e <see cref="Id"/> aponta o registro existente.
public sealed class ConflitoDeTrabalho : Exception
{
    public ConflitoDeTrabalho(string id)
        : base($"o trabalho {id} ja foi recebido com outro conteudo, outro formato ou outra impressora")
    {
        Id = id;
    }

    /// <summary>
    /// Id of the job already in the queue, not of the rejected request.
    /// </summary>
    public string Id { get; }
}
