namespace Ixrito.Accounting.Application.Books;

using JetBrains.Annotations;

/// <summary>The settings of a set of books.</summary>
[PublicAPI]
public sealed record BookSettings(
    string Name,
    string Currency,
    string FiscalYearStart,
    string Country,
    DateOnly CreatedOn);

/// <summary>One statement line waiting against the books.</summary>
[PublicAPI]
public sealed record BankLine(
    string Id,
    DateOnly Date,
    string Description,
    decimal Amount)
{
    /// <summary>Set once the line is bound to an entry.</summary>
    public string? MatchedEntryId { get; init; }

    /// <summary>Whether the line has been bound to an entry yet.</summary>
    public bool IsMatched => this.MatchedEntryId is not null;
}

/// <summary>A proposed bank-line match.</summary>
[PublicAPI]
public sealed record MatchProposal(
    string BankLineId,
    string EntryId,
    string EntryDescription,
    decimal Amount,
    string Why);

/// <summary>One reconciliation: a statement balance, the lines against it, and what's left over.</summary>
[PublicAPI]
public sealed record Reconciliation(
    string Id,
    string AccountCode,
    string Period,
    decimal StatementBalance,
    IReadOnlyList<BankLine> Lines)
{
    /// <summary>What the matched lines sum to.</summary>
    public decimal Matched => this.Lines.Where(l => l.IsMatched).Sum(l => l.Amount);

    /// <summary>The part of the statement balance the matched lines don't account for.</summary>
    public decimal Difference => this.StatementBalance - this.Matched;

    /// <summary>Whether the statement reconciles to the cent.</summary>
    public bool CanFinish => this.Difference == 0;

    /// <summary>The Finish label, which names what's left when the statement doesn't reconcile.</summary>
    public string FinishLabel =>
        this.CanFinish ? "Finish" : $"Finish · {Math.Abs(this.Difference):N2} out";
}

/// <summary>One line of a line-item report: label, amount, account and depth.</summary>
[PublicAPI]
public sealed record ReportLine(string Label, decimal Amount, string? AccountCode, int Depth, bool IsTotal)
{
    /// <summary>Whether a row's account can be drilled into, which totals and section headings can't.</summary>
    public bool IsDrillable => this.AccountCode is not null && !this.IsTotal;
}
