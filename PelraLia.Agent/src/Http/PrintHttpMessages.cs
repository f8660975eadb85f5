/*
 * Declares immutable positional records that carry print-label requests, print job status, scale
 * settings and readings, and problem code-message pairs.
 */
namespace PelraLia.Agent.Http;

/// <summary>
/// PdfBase64 holds the document as Base64 text, and Copies is nullable, so a request can leave it
/// unset.
/// </summary>
public sealed record PrintLabelRequest(
    string JobId,
    string Printer,
    string DocumentName,
    string PdfBase64,
    int? Copies);

public sealed record PrintJobView(
    string JobId,
    string Printer,
    int PaperWidthMm,
    string DocumentName,
    string State,
    string Detail,
    int Pages,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string Warning);

public sealed record ScaleView(
    bool Configured,
    string Port,
    string Protocol,
    string Label);

public sealed record ScaleReadingView(
    decimal Weight,
    string Unit,
    bool Stable,
    DateTimeOffset At,
    string Port,
    string Protocol,
    string Raw);

public sealed record ProblemView(string Code, string Message);
