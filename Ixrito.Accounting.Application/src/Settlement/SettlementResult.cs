
namespace Ixrito.Accounting.Application.Settlement;

/// <summary>
/// A document together with the allocations cut against it — i.e. everything
/// <see cref="Outstanding"/> needs to tell what is still owed on it.
/// </summary>
public sealed record SettleableDocument(
    string Id,
    string OrganizationId,
    IReadOnlyList<DocumentLine> Lines,
    IReadOnlyList<Allocation> Allocations)
{
    /// <summary>Amount the document was raised for.</summary>
    public decimal Face => Outstanding.Face(Lines);

    /// <summary>Amount still owed once every posted allocation has been cut.</summary>
    public decimal Remaining => Outstanding.OfDocument(Lines, Allocations);

    /// <summary>
    /// Recomputed from Lines and Allocations on every read, so a remaining of exactly zero or below
    /// counts as closed.
    /// </summary>
    public bool IsOpen => Remaining > 0;

    /// <summary>Lines that still have something open on them, with what is open.</summary>
    public IReadOnlyList<(DocumentLine Line, decimal Remaining)> OpenLines =>
        [.. Lines.Select(l => (l, Outstanding.OfLine(l, Allocations))).Where(x => x.Item2 > 0)];
}

/// <summary>
/// What a settlement command gave back: the posted result, or the reason it
/// was refused. Allocating and offsetting both answer "did it go in" the same
/// way, so the two commands — and every interface over them — use one shape
/// instead of each inventing its own refusal channel.
/// </summary>
public sealed record SettlementOutcome<T>(T? Saved, string? Refusal) where T : class
{
    /// <summary>
    /// Only Saved decides this, so Refusal text never overrides a saved result.
    /// </summary>
    public bool Posted => Saved is not null;
}

/// <summary>
/// Whether a partner is both a customer and a supplier, and which side has the
/// stronger claim on the other.
/// </summary>
public sealed record OffsettablePair(string OrganizationId, string Name, decimal Receivable, decimal Payable)
{
    /// <summary>
    /// An offset closes out what is open on both sides of a partner, so the
    /// most it can ever close is the smaller of the two.
    /// </summary>
    public decimal Offsettable => Math.Min(Receivable, Payable);

    /// <summary>
    /// An offset needs both sides open. With a receivable of 120 and a payable of 80 it can close
    /// 80, but if either side is zero or negative it closes nothing. Refusal relies on this flag to
    /// choose its reason.
    /// </summary>
    public bool CanOffset => Offsettable > 0;

    /// <summary>
    /// Why an offset would do nothing, or <c>null</c> when it is worthwhile.
    /// </summary>
    public string? Refusal =>
        CanOffset ? null
        : Receivable <= 0 && Payable <= 0 ? "Neither role has anything open."
        : Receivable <= 0 ? "Nothing is owed to you — an offset needs both sides."
        : "Nothing is owed by you — an offset needs both sides.";
}
