namespace PelraLia.Agent.Tef;

// Recusa de criar a atribuição no agente TEF, com o código do envelope de erro do protocolo.
public sealed class RecusaDoTef(string codigo, int status, string mensagem) : Exception(mensagem)
{
    public string Codigo { get; } = codigo;
    public int Status { get; } = status;

    // Ligado só na recusa por recuperação: o agente ainda está descobrindo o estado das
    // atribuições gravadas e ainda não sabe qual operação está em curso.
    public bool OcupadoSoPelaRecuperacao { get; init; }

    /// <summary>
    /// The status rides with the error code so the caller can answer HTTP-style without mapping
    /// codes again.
    /// </summary>
    public static RecusaDoTef Invalida(string mensagem) => new("validation_failed", 400, mensagem);

    public static RecusaDoTef ProtocoloNaoSuportado(int versao) => new("protocol_unsupported", 426,
        $"o protocolo {versao} está fora da janela deste Conector (aceita de 1 a 1)");

    /// <summary>
    /// Same deviceOperationId with different content is a conflict, never a silent replay.
    /// </summary>
    public static RecusaDoTef Conflito(string deviceOperationId) => new("idempotency_conflict", 409,
        $"a ordem {deviceOperationId} já foi recebida com outro conteúdo");

    // OUTRO deviceOperationId para uma operação que já tem atribuição neste agente: a nova
    // tentativa é outro pagamento, e não uma repetição.
    public static RecusaDoTef OperacaoComOutraOrdem(string operationId, string existente) => new("idempotency_conflict", 409,
        $"a operação {operationId} já tem outra ordem neste agente ({existente}): a nova tentativa é outro pagamento");

    /// <summary>
    /// A null emCurso means the agent is still in recovery, not that an operation holds the device;
    /// the flag lets the caller tell this transient case apart and retry.
    /// </summary>
    public static RecusaDoTef Ocupado(string? emCurso) => new("device_busy", 409,
        emCurso is null
            ? "o TEF deste caixa está recuperando as operações anteriores; tente de novo em instantes"
            : $"o TEF deste caixa está ocupado com a operação {emCurso}: uma por vez em cada caixa")
        { OcupadoSoPelaRecuperacao = emCurso is null };

    public static RecusaDoTef NaoEncontrada(string deviceOperationId) => new("not_found", 404,
        $"a ordem {deviceOperationId} não existe neste agente");

    /// <summary>
    /// Used when an acknowledgement names a state other than the one the agent delivered for that
    /// order.
    /// </summary>
    public static RecusaDoTef ResultadoDiferente(string deviceOperationId) => new("result_conflict", 409,
        $"o ACK da ordem {deviceOperationId} não é do estado que o agente entregou");
}
