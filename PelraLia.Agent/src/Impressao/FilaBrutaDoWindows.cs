using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PelraLia.Agent.Impressao;

/// <summary>
/// Enfileira bytes cru numa impressora instalada, pela mesma fila que o Windows usa
/// para a janela de impressao. Os ESC/POS vao no formato de dados <c>RAW</c>, que o
/// spooler nao reinterpreta.
/// </summary>
/// <remarks>
/// O trabalho vai para a fila do Windows, e e a fila que entrega na impressora instalada.
/// Quando o Windows recusa, a falha sai com o codigo e a mensagem do sistema.
/// </remarks>
internal static class FilaBrutaDoWindows
{
    /// <summary>
    /// Windows error code for an unknown printer name; only this code becomes
    /// "impressora_nao_encontrada", every other open failure goes out as a spooler refusal.
    /// </summary>
    private const int ImpressoraInexistente = 1801; // ERROR_INVALID_PRINTER_NAME

    public static void Enviar(string impressora, string nomeDoDocumento, byte[] dados)
    {
        if (!OpenPrinterW(impressora, out var alca, IntPtr.Zero))
        {
            // Read the error right after the failed call, before any other P/Invoke can overwrite
            // the last-error value.
            var erro = Marshal.GetLastPInvokeError();
            throw erro == ImpressoraInexistente
                ? new FalhaDeImpressao("impressora_nao_encontrada", $"a impressora \"{impressora}\" nao esta instalada neste computador")
                : Recusa(impressora, erro);
        }

        try
        {
            var documento = new DocInfo1 { Nome = nomeDoDocumento, Arquivo = null, TipoDeDados = "RAW" };
            if (StartDocPrinterW(alca, 1, ref documento) == 0)
                throw Recusa(impressora, Marshal.GetLastPInvokeError());

            // Set only after the page and the document have been closed; while it stays false, any
            // throw inside cancels the job instead of leaving a half-written one in the queue.
            var concluido = false;
            try
            {
                if (!StartPagePrinter(alca))
                    throw Recusa(impressora, Marshal.GetLastPInvokeError());

                if (!WritePrinter(alca, dados, dados.Length, out var escritos))
                    throw Recusa(impressora, Marshal.GetLastPInvokeError());

                // A successful call can still take fewer bytes than asked; a partial ESC/POS
                // stream is treated as a failure, so 100 of 120 bytes aborts the job.
                if (escritos != dados.Length)
                    throw new FalhaDeImpressao("falha_no_spool",
                        $"o Windows aceitou {escritos} de {dados.Length} bytes na impressora \"{impressora}\"");

                // Page before document: the reverse order of the two Start calls.
                EndPagePrinter(alca);
                EndDocPrinter(alca);
                concluido = true;
            }
            finally
            {
                // Runs for every exception from StartPagePrinter through the byte count check; a
                // failed StartDocPrinter never reaches here because no document exists yet.
                if (!concluido) AbortPrinter(alca);
            }
        }
        finally
        {
            // The handle from a successful OpenPrinterW is closed on every path, including after
            // an abort.
            ClosePrinter(alca);
        }
    }

    private static FalhaDeImpressao Recusa(string impressora, int erro) =>
        new("falha_no_spool",
            $"o Windows recusou o trabalho na impressora \"{impressora}\": {new Win32Exception(erro).Message}");

    //  winspool.drv e a propria fila de impressao do Windows. Sem esta diretiva o P/Invoke
    //  procuraria na pasta da aplicacao primeiro, aberta a carregar uma winspool.drv que
    //  nao fosse a do sistema.

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool OpenPrinterW(string nome, out nint alca, nint padroes);

    /// <summary>
    /// Level 1 matches the DocInfo1 layout passed by reference; returns the job id, zero on
    /// failure.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StartDocPrinterW(nint alca, int nivel, ref DocInfo1 documento);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool StartPagePrinter(nint alca);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool WritePrinter(nint alca, byte[] dados, int tamanho, out int escritos);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndPagePrinter(nint alca);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool EndDocPrinter(nint alca);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("winspool.drv", EntryPoint = "AbortPrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool AbortPrinter(nint alca);

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true)]
    private static extern bool ClosePrinter(nint alca);

    //  Estrutura do nivel 1: Nome, Arquivo e Tipo de dados.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DocInfo1
    {
        public string Nome;
        /// <summary>
        /// Null sends the job to the printer instead of to a file.
        /// </summary>
        public string? Arquivo;
        public string TipoDeDados;
    }
}
