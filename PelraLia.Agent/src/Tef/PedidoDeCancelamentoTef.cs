namespace PelraLia.Agent.Tef;

// O agente sabe QUAL venda foi cancelar e monta este registro. O adapter escolhe o caminho de transporte:
// provedor HTTP direto manda o NSU original no primeiro quadro (`/<nsu-hex-10>`); dispositivo físico resolve
// pelo `IdDaInteracao` que guardou daquela venda.
public sealed record PedidoDeCancelamentoTef(
    decimal Valor,
    string Nsu,
    DateOnly DataDaTransacao);
