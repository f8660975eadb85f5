namespace PelraLia.Agent.Tef;

// Uma entrada por transição da operação: o estado antes e depois, o desfecho quando houver,
// um detalhe e o momento.
public sealed record TransicaoTef(
    string DeviceOperationId,
    EstadoDaOperacaoTef? EstadoAntes,
    EstadoDaOperacaoTef EstadoDepois,
    DesfechoTef? Desfecho,
    string? Detalhe,
    DateTimeOffset Em);
