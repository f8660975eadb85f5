namespace PelraLia.Hub.Tef;

/// <summary>
/// O que o gerente decidiu sobre uma pendência que não fechou nem falhou: aceitar o que foi
/// cobrado, ou desistir — não existe terceira escolha.
/// </summary>
public enum DecisaoDoGerente
{
    /// <summary>
    /// With only two members, any switch over this enum has exactly two branches.
    /// </summary>
    Adotar,
    Desistir,
}
