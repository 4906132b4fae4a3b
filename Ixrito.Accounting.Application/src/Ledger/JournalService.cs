namespace Ixrito.Accounting.Application.Ledger;

/// <summary>
/// The journal — read a month, post a balanced entry, reverse one.
///
/// Writing stays honest: an unbalanced draft cannot be posted — the button
/// shows the imbalance and stays off until it is zero.
/// </summary>
public sealed class JournalService(IBook book)
{
    /// <summary>The journal for a "yyyy-MM" month.</summary>
    public Task<IReadOnlyList<JournalEntry>> MonthAsync(string month, CancellationToken ct = default) =>
        book.JournalMonthAsync(month, ct);

    /// <summary>
    /// Reverse a posted entry — a mirrored entry against the original, so a
    /// mistake is corrected by posting, never by rewriting history.
    /// </summary>
    public async Task<JournalEntry> ReverseAsync(JournalEntry entry, DateOnly on, CancellationToken ct = default)
        => await book.PostJournalAsync(ReversalOf(entry, on), ct).ConfigureAwait(false);

    /// <summary>The mirrored entry reversing <paramref name="entry"/> — every
    /// posting's amount with its sign flipped, so debits become credits. The
    /// reversal keeps the entry's source and names what it reverses.</summary>
    public static JournalEntry ReversalOf(JournalEntry entry, DateOnly on)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The reversal keeps the original's source and key and records its id, which is what the
        // lookups in DocumentPosting use to tell originals from reversals.
        return new JournalEntry("", on, "Reversal of " + entry.Id + " — " + entry.Description,
            [.. entry.Postings.Select(p => p with { Amount = -p.Amount })],
            entry.SourceModule, entry.SourceKey, entry.Id);
    }

    /// <summary>The post button's label — it carries the imbalance when there
    /// is one, so the blocker is never silent; otherwise the plain verb.</summary>
    public static string PostLabel(JournalEntry draft) =>
        draft.IsBalanced ? "Post" : $"Post · {Math.Abs(draft.OutBy):N2} out";

    /// <summary>Whether the draft can post at all — balanced and at least one
    /// real line, so the button stays off until both hold.</summary>
    public static bool CanPost(JournalEntry draft) => draft.IsBalanced && draft.Postings.Count > 0;
}
