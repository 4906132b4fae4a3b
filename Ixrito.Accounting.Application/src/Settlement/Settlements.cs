namespace Ixrito.Accounting.Application.Settlement;

/// <summary>
/// Money a settlement put against one document: against one of its lines, or (for an offset)
/// against the document's total when <see cref="LineId"/> is null.
/// </summary>
public sealed record Allocation(
    string Id,
    string SettlementId,
    SettlementKind Kind,
    string DocumentId,
    string? LineId,
    decimal Amount,
    DateOnly At);

/// <summary>Money received from an organization, and the invoice lines it pays.</summary>
public sealed record Receipt(
    string Id,
    string OrganizationId,
    decimal Amount,
    string BankAccountCode,
    DateOnly At,
    IReadOnlyList<Allocation> Allocations)
{
    public bool IsReversed { get; init; }

    /// <summary>What the allocations put against documents.</summary>
    public decimal Allocated => Allocations.Sum(a => a.Amount);

    /// <summary>What arrived and is not yet allocated to any document.</summary>
    public decimal OnAccount => Amount - Allocated;
}

/// <summary>Money paid to an organization, and the bill lines it pays.</summary>
public sealed record Payment(
    string Id,
    string OrganizationId,
    decimal Amount,
    string BankAccountCode,
    DateOnly At,
    IReadOnlyList<Allocation> Allocations)
{
    public bool IsReversed { get; init; }

    public decimal Allocated => Allocations.Sum(a => a.Amount);

    public decimal OnAccount => Amount - Allocated;
}

/// <summary>
/// One organization's receivables netted against its payables: <see cref="Funding"/> is what is
/// taken off the invoices, <see cref="Applied"/> what is put against the bills.
/// </summary>
public sealed record Offset(
    string Id,
    string OrganizationId,
    DateOnly At,
    IReadOnlyList<Allocation> Funding,
    IReadOnlyList<Allocation> Applied)
{
    public bool IsReversed { get; init; }

    /// <summary>What the funding side provides.</summary>
    public decimal Available => Funding.Sum(a => a.Amount);

    /// <summary>What the cost side takes.</summary>
    public decimal Spent => Applied.Sum(a => a.Amount);

    /// <summary>Funded and not applied.</summary>
    public decimal Unapplied => Available - Spent;
}

/// <summary>What is still owed on a document and on each of its lines, given the allocations cut against it.</summary>
public static class Outstanding
{
    /// <summary>What the lines were raised for.</summary>
    public static decimal Face(IReadOnlyList<DocumentLine> lines) => lines.Sum(l => l.Amount);

    /// <summary>The face less every allocation against the document, its lines' and its total's alike.</summary>
    public static decimal OfDocument(IReadOnlyList<DocumentLine> lines, IReadOnlyList<Allocation> allocations) =>
        Face(lines) - allocations.Sum(a => a.Amount);

    /// <summary>The line's amount less what has been allocated to that line.</summary>
    public static decimal OfLine(DocumentLine line, IReadOnlyList<Allocation> allocations) =>
        line.Amount - allocations.Where(a => a.LineId == line.Id).Sum(a => a.Amount);

    /// <summary>Why <paramref name="amount"/> cannot be put against the line, or null when it can.</summary>
    public static string? Refuse(DocumentLine line, decimal amount, IReadOnlyList<Allocation> allocations)
    {
        if (amount <= 0)
        {
            return $"Line {line.Id}: an allocation must be more than zero.";
        }
        var open = OfLine(line, allocations);
        if (open <= 0)
        {
            return $"Line {line.Id}, {line.Description}, is settled already.";
        }
        return amount > open
            ? $"Line {line.Id}, {line.Description}, owes {open:N2}; {amount:N2} is more than that."
            : null;
    }
}

/// <summary>The one waterfall every settlement shares.</summary>
public static class Spread
{
    /// <summary>
    /// Walks down the lines in order, each taking what it owes or what is left, whichever is less.
    /// Lines that take nothing are left out, and no amount is ever negative.
    /// </summary>
    public static IReadOnlyList<(string ChargeId, decimal Amount)> Down(
        IEnumerable<(string ChargeId, decimal Owed)> lines, decimal available)
    {
        var taken = new List<(string ChargeId, decimal Amount)>();
        var left = Math.Max(0, available);
        foreach (var (id, owed) in lines)
        {
            var take = OffsetPool.Take(owed, left);
            if (take <= 0)
            {
                continue;
            }
            taken.Add((id, take));
            left -= take;
        }
        return taken;
    }
}
