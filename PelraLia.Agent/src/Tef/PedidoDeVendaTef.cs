namespace PelraLia.Agent.Tef;

// Espelha o `record PedidoDeVendaTef` do adapter Node — mesmos campos, mesma semântica.
// Dinheiro é `decimal` (base 10): `double` faria centavos repetidos acumularem erro de arredondamento
// binário — espelha a linha do adapter na decisão central marcada naquele lado.
public sealed record PedidoDeVendaTef(
    decimal Valor,
    FormaDoTef Forma,
    int? Parcelas = null,
    FinanciamentoTef? Financiamento = null);
