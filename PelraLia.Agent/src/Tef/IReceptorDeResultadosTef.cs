namespace PelraLia.Agent.Tef;

/// <summary>Para onde vai o resultado de uma operação de TEF.</summary>
public interface IReceptorDeResultadosTef
{
    /// <summary>
    /// The acknowledgement tells whether the result was delivered.
    /// </summary>
    Task<DeviceResultAck> EntregarAsync(
        DeviceOperationView resultado, CancellationToken cancelamento);
}
