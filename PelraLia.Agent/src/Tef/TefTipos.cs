namespace PelraLia.Agent.Tef;

/// <summary>O que pode ser pedido ao TEF: uma venda ou um cancelamento.</summary>
public enum TipoDeOperacaoTef { Venda, Cancelamento }

/// <summary>A forma do pagamento no TEF.</summary>
public enum FormaDoTef { Debito, Credito, CreditoParcelado }

/// <summary>Quem financia o parcelamento: a loja ou o emissor do cartão.</summary>
public enum FinanciamentoTef { Loja, Emissor }

/// <summary>Como a operação terminou no TEF.</summary>
public enum DesfechoTef { Aprovada, Negada, CanceladaNoTef, SemEfeito, Desconhecida }

/// <summary>Se o programa do TEF respondeu à chamada.</summary>
public enum SituacaoDaChamada { Respondeu, NaoConectou, SemResposta }

/// <summary>O tipo de operação que o retorno do TEF descreve.</summary>
public enum TipoDoRetornoTef { Venda, Cancelamento, Administrativa, Outro }

/// <summary>Em que ponto está uma operação de TEF neste computador.</summary>
public enum EstadoDaOperacaoTef { Registrada, EmAndamento, Concluida, Entregue, DoHubAnterior, EncerradaSemHub }

/// <summary>Em que ponto está o TEF deste computador.</summary>
public enum EstadoDoTef { Recuperando, Pronto, Ocupado, RecuperacaoPendente }
