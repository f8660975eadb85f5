namespace PelraLia.Agent.Impressao;

/// <summary>
/// Uma impressora instalada neste computador.
/// </summary>
public sealed record ImpressoraLocal(string Nome, bool Padrao, EstadoDaImpressora Estado, string Detalhe)
{
    /// <summary>Aceita trabalho quando esta disponivel, ocupada ou em estado desconhecido.</summary>
    public bool RecebeAgora => Estado is EstadoDaImpressora.Pronta or EstadoDaImpressora.Ocupada or EstadoDaImpressora.Desconhecido;
}

/// <summary>O que a fila diz do trabalho depois de entregue.</summary>
public sealed record LeituraDaFila(SituacaoNaFila Situacao, string Detalhe);

/// <summary>O que foi enviado para a fila de etiquetas.</summary>
public sealed record EtiquetaEnviada(int Folhas, double LarguraMm, double AlturaMm, string? Aviso);
