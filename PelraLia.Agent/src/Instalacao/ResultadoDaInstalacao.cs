namespace PelraLia.Agent.Instalacao;

/// <summary>O que a instalação fez, linha por linha, e se o Conector respondeu.</summary>
public sealed record ResultadoDaInstalacao(bool NoAr, IReadOnlyList<string> Passos);
