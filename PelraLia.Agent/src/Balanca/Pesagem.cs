namespace PelraLia.Agent.Balanca;

/// <summary>
/// Uma pesagem lida da balança.
/// </summary>
/// <param name="PesoKg">O peso em kg.</param>
/// <param name="Estado">O que o peso significa.</param>
/// <param name="Bruto">O que a balança mandou para este peso.</param>
public sealed record Pesagem(decimal PesoKg, EstadoDaPesagem Estado, string Bruto);
