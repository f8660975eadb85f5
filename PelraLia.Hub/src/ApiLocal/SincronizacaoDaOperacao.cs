using PelraLia.Hub.Sincronizacao;

namespace PelraLia.Hub.ApiLocal;

/// <summary>O que o PDV precisa saber da entrega da operação, em palavras do caixa.</summary>
public sealed record SincronizacaoDaOperacao(
    EstadoDoComando Estado,
    string? UltimoErro,
    DateTimeOffset? ProximaTentativa);
