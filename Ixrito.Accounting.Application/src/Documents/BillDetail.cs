using Ixrito.Accounting.Application.Settlement;

namespace Ixrito.Accounting.Application.Documents;

/// <summary>A bill and what it was charged for — enough to read and, while it is a draft, complete.</summary>
public sealed record BillDetail(BillSummary Summary, IReadOnlyList<DocumentLine> Lines);

/// <summary>The bill's status, the kind of supplier document it is, and their words.</summary>
public static class BillWords
{
    /// <summary>
    /// Each known value gets the clerk's wording. Any other value falls back to its enum name
    /// rather than throwing, so a status or kind without wording here still shows something.
    /// </summary>
    public static string Of(BillStatus status) => status switch
    {
        BillStatus.ToApprove => "To approve",
        BillStatus.Approved => "Approved",
        BillStatus.Scheduled => "Scheduled",
        BillStatus.Paid => "Paid",
        _ => status.ToString(),
    };

    /// <summary>The kind of supplier document, in the clerk's words.</summary>
    public static string Of(BillKind kind) => kind switch
    {
        BillKind.Invoice => "Invoice",
        BillKind.Credit => "Credit note",
        BillKind.Expense => "Expense",
        _ => kind.ToString(),
    };
}
