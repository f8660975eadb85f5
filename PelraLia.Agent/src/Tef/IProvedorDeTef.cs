namespace PelraLia.Agent.Tef;

/// <summary>Se o provedor de TEF está no ar.</summary>
public enum SituacaoDoProvedorTef { Desconhecida, NoAr, ForaDoAr, RespondeuComErro }

/// <summary>O que todo provedor de TEF faz aqui dentro: vender, cancelar e dizer o último retorno.</summary>
public interface IProvedorDeTef
{
    string Nome { get; }

    /// <summary>Se o próprio provedor confirma a transação, sem confirmação de fora.</summary>
    bool ConfirmaSozinho { get; }

    Task<RetornoDoProvedor> VenderAsync(
        PedidoDeVendaTef pedido, CancellationToken cancelamento);

    Task<RetornoDoProvedor> CancelarAsync(
        PedidoDeCancelamentoTef pedido, CancellationToken cancelamento);

    /// <summary>O último retorno que o provedor ainda tem, de qualquer operação.</summary>
    Task<RetornoDoProvedor> UltimoRetornoAsync(CancellationToken cancelamento);
}
