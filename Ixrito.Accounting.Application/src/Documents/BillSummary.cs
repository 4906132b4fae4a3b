namespace Ixrito.Accounting.Application.Documents;

/// <summary>A bill (or expense) as it appears in the bills list — vendor bills and expenses
/// share the enterprise structure, told apart by <see cref="Kind"/>.</summary>
public sealed record BillSummary(
    string Number,
    string Vendor,
    DateOnly Due,
    decimal Amount,
    BillStatus Status,
    BillKind Kind,
    bool HasDocument)
{
    /// <summary>The vendor's display name, resolved by the composition root (Id's
    /// <c>IVendorDirectory</c>); empty when there is none. Identity stores the vendor as a
    /// bare reference, and a vendor list must show the name — falling back to the reference
    /// until the name resolves.</summary>
    public string VendorName { get; init; } = "";

    /// <summary>The name to show for the vendor — the resolved name, or the reference when it
    /// wasn't resolved; never empty.</summary>
    public string VendorLabel => VendorName.Length > 0 ? VendorName : Vendor;

    /// <summary>A short English phrase for the due date relative to today — "due today",
    /// "tomorrow", "3 days late". For the list row; the UI picks the tone colour.</summary>
    public string DueIn(DateOnly today)
    {
        // Whole calendar days from today to the due date, positive when still ahead: a due day
        // number of 100 against today's 103 gives -3, shown as "3 days late".
        var days = Due.DayNumber - today.DayNumber;
        // The exact cases 0, 1 and -1 come before the ranges so each gets its own phrase; the
        // discard arm takes only -2 and below.
        return days switch
        {
            0 => "today",
            1 => "tomorrow",
            -1 => "1 day late",
            > 0 => $"in {days} days",
            _ => $"{-days} days late",
        };
    }

    /// <summary>Approve is offered only on a bill awaiting approval with a source document.</summary>
    public bool CanApprove => Status == BillStatus.ToApprove && HasDocument;

    /// <summary>Scheduling is offered only on an approved bill.</summary>
    public bool CanSchedule => Status == BillStatus.Approved;
}
