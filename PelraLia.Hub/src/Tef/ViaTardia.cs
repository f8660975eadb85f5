using System.Globalization;

namespace PelraLia.Hub.Tef;

/// <summary>
/// A via que chega depois do recebimento, quando a impressora guardou um recibo sem o cliente levar o dele.
/// Por isso ela sai marcada, de cima a baixo, como o que e: reimpressao de uma operacao que ja entrou na
/// contagem do dia.
/// </summary>
public static class ViaTardia
{
    /// <summary>O nome do documento entregue ao spool.</summary>
    public const string NomeDoDocumento = "Via do cliente (TEF) - reimpressao tardia";

    /// <summary>A primeira linha da via, e a unica que nao pode depender do conteudo da via.</summary>
    public const string Aviso = "*** REIMPRESSAO TARDIA ***";

    /// <summary>
    /// O cabecalho que entra por cima da via recebida. <paramref name="dataHoraDoProvedor"/> e o carimbo que o
    /// provedor deu na transacao, que e o unico dado que serve para um humano cruzar a reimpressao com a venda
    /// original.
    /// </summary>
    public static string Texto(string via, string dataHoraDoProvedor)
    {
        // Only this exact pattern is accepted; any other text, empty included, leaves the sale
        // line out instead of failing the whole header.
        var venda = DateTime.TryParseExact(dataHoraDoProvedor, "yyyy-MM-dd'T'HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var quando)
            ? quando.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)
            : null;

        // The notice stays first and fixed so it prints even when the provider timestamp cannot be
        // read.
        var linhas = new List<string> { Aviso, "Via que nao saiu na hora:", "o Conector foi reiniciado." };
        if (venda != null) linhas.Add($"Venda de {venda}");
        linhas.Add("NAO E UMA COBRANCA NOVA");

        // The 32-dash rule separates the added header from the stored receipt, which follows
        // unchanged.
        return string.Join("\n", linhas) + "\n" + new string('-', 32) + "\n" + via;
    }
}
