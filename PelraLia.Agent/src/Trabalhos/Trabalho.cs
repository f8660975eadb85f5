using System.Text.Json.Serialization;

namespace PelraLia.Agent.Trabalhos;

/// Um trabalho da fila de impressão do ZaldaNia: imprimir um documento num papel.
///
/// <para><see cref="Formato"/> diz qual formatador usar e <see cref="LarguraPapelMm"/> diz em que papel. Os campos
/// nulos são os que o chamador não deu.</para>
///
/// <para>É um <c>record</c> de propósito: cada mudança de estado emite uma instância nova, e a linha da fila é um
/// valor, não um objeto mutado. <c>Tempo</c> não é uma linha própria — é <see cref="CriadoEm"/>→<see cref="AtualizadoEm"/>.</para>
public sealed record Trabalho
{
    /// Identificador interno do trabalho.
    public required string Id { get; init; }

    /// Nome da impressora no SO: "XP-80", "Elgin i9", "Epson TM-T20III".
    public required string Impressora { get; init; }

    /// Largura do papel em milímetros: 58 ou 80 hoje.
    public required int LarguraPapelMm { get; init; }

    /// O documento em si: o texto do recibo, com as quebras de linha que ele quiser.
    public required string Documento { get; init; }

    /// Nome legível na fila do SO e no histórico ("Venda #412"). Não vai dentro do spool.
    public required string NomeNaFila { get; init; }

    /// Hash do pedido — chave de idempotência com o pedido.
    public required string HashDoPedido { get; init; }

    /// O que o despachante faz com o documento na hora de mandar pra fila.
    public FormatoDoTrabalho Formato { get; init; }

    /// <summary>
    /// Required with no default. Only Entregue, Cancelado, SaiuDepoisDeProblema and
    /// Falhou make Concluido true, so any other state counts as still pending. Since this is a
    /// record, a state change means a new instance built with "with", and AtualizadoEm should move
    /// along with it.
    /// </summary>
    public required EstadoDoTrabalho Estado { get; init; }

    /// <summary>
    /// Free text shown in the Histórico screen through DetalheComAviso. If both fields are null the
    /// result is null. If only one is set, that one is returned alone. Otherwise they are joined
    /// with " — ", so "sem papel" and "tampa aberta" become "sem papel — tampa aberta".
    /// </summary>
    public string? Detalhe { get; init; }

    /// O código do erro que o driver devolveu.
    public string? CodigoDaFalha { get; init; }

    /// Quantas páginas o SO imprimiu.
    public int Paginas { get; init; }

    /// Quantas cópias o job pediu ao SO.
    public int Copias { get; init; } = 1;

    /// Em qual papel o spool caiu.
    public string? Papel { get; init; }

    /// O alerta num trabalho que concluiu. <see cref="Estado"/> continua concluído — o papel saiu — mas o operador
    /// precisa ver o aviso.
    public string? Aviso { get; init; }

    /// Quando o pedido entrou na fila.
    public required DateTimeOffset CriadoEm { get; init; }

    /// Última vez que este mesmo registro mudou de estado.
    public required DateTimeOffset AtualizadoEm { get; init; }

    /// Se o trabalho já acabou, com papel saído ou de vez. Falhado entra no "concluído" de propósito.
    public bool Concluido => Estado is EstadoDoTrabalho.Entregue or EstadoDoTrabalho.Cancelado
        or EstadoDoTrabalho.SaiuDepoisDeProblema or EstadoDoTrabalho.Falhou;

    /// O detalhe que a tela de Histórico mostra: o de verdade quando existe, com o aviso anexado.
    /// Calculado em vez de guardado: o aviso já está no campo próprio, e duplicar a fonte é um bug à espera.
    [JsonIgnore]
    public string? DetalheComAviso => Aviso is null ? Detalhe : Detalhe is null ? Aviso : $"{Detalhe} — {Aviso}";
}
