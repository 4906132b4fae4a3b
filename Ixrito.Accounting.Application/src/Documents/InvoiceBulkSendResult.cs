namespace Ixrito.Accounting.Application.Documents;

/// <summary>A bulk CFDI send's tally — the numbers and, when something was refused, the
/// reason; never a silent pass.</summary>
public sealed record InvoiceBulkSendResult(
    IReadOnlyList<string> Sent,
    IReadOnlyList<(string Number, string Reason)> Refused);
