/*
 * Immutable records for printer listings, print jobs and agent status. The three job records share
 * JobId, an optional Printer and an optional PaperWidthMm, and differ in content: a base64 PDF,
 * none for a test page, or text with an optional Cut flag.
 */
namespace PelraLia.Agent.Http;

public sealed record LocalPrintersView(IReadOnlyList<LocalPrinterView> Printers);

public sealed record LocalPrinterView(
    string Name,
    bool IsDefault,
    string State,
    string Detail,
    bool ReadyNow);

public sealed record PrintRequest(
    string JobId,
    string? Printer,
    int? PaperWidthMm,
    string DocumentName,
    string PdfBase64);

public sealed record TestPageRequest(
    string JobId,
    string? Printer,
    int? PaperWidthMm);

public sealed record PrintTextRequest(
    string JobId,
    string? Printer,
    int? PaperWidthMm,
    string? DocumentName,
    string Text,
    bool? Cut);

public sealed record AgentStatusView(
    string Agent,
    string Version,
    string Machine,
    int Port,
    IReadOnlyList<string> Features);
