namespace Ixrito.Accounting.Application.Ledger;

/// <summary>One line of a journal entry: a signed amount on an account, debit positive, credit negative.</summary>
public sealed record Posting(string AccountCode, string AccountName, decimal Amount, string? Memo = null);

/// <summary>
/// A journal entry: its postings, the document it came from (none for an entry keyed in by hand)
/// and, for a reversal, the entry it reverses.
/// </summary>
public sealed record JournalEntry(
    string Id,
    DateOnly Date,
    string Description,
    IReadOnlyList<Posting> Postings,
    string? SourceModule = null,
    string? SourceKey = null,
    string? ReversalOf = null)
{
    /// <summary>What the postings sum to; zero when debits equal credits.</summary>
    public decimal OutBy => Postings.Sum(p => p.Amount);

    /// <summary>Debits equal credits.</summary>
    public bool IsBalanced => OutBy == 0m;

    /// <summary>The size of the entry: the sum of its debits.</summary>
    public decimal Amount => Postings.Where(p => p.Amount > 0).Sum(p => p.Amount);

    /// <summary>Keyed in directly rather than posted by a document.</summary>
    public bool IsManual => SourceModule is null;
}
