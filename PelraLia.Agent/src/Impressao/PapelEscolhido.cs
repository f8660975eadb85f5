namespace PelraLia.Agent.Impressao;

/// <summary>Um formulario que a impressora conhece: o nome como esta em PaperSizes e a medida do papel, em milimetros.</summary>
public sealed record FormularioDoDriver(string Nome, double LarguraMm, double AlturaMm);

/// <summary>
/// O papel de uma folha para o driver: o indice do formulario cadastrado que serve, ou null para o personalizado
/// a partir do tamanho real da imagem, e se a folha sai deitada.
/// </summary>
public sealed record PapelEscolhido(int? Formulario, bool Deitado);
