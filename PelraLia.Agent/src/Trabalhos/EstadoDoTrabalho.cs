namespace PelraLia.Agent.Trabalhos;

/// <summary>
/// Estado de um trabalho de impressão.
/// </summary>
public enum EstadoDoTrabalho { Recebido, EntregueAFila, NaFila, ComProblema, Entregue, SaiuDepoisDeProblema, Cancelado, Falhou }
