namespace PelraLia.Agent.Tef;

// Uma ordem de TEF destinada a uma maquininha.
public sealed record DeviceTefOrder(
    string OperationId,
    string DeviceOperationId,
    int ProtocolVersion,
    string PayloadHash,
    DeviceTefOrderBody Order);
