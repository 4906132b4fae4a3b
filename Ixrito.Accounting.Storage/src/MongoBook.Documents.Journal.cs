using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Ledger;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>A month's entries, newest first, with their postings.</summary>
    public async Task<IReadOnlyList<JournalEntry>> JournalMonthAsync(
        string month, CancellationToken ct = default)
    {
        var entries = await _journal
            .Find(j => j.Month == month)
            .SortByDescending(j => j.Date)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return entries.Select(d => d.ToDomain()).ToList();
    }

    /// <summary>Posts a balanced entry. <exception cref="InvalidOperationException">Does not balance.</exception></summary>
    public async Task<JournalEntry> PostJournalAsync(JournalEntry entry, CancellationToken ct = default)
    {
        // A balance check here stops an unbalanced entry before it gets an id or is stored.
        if (!entry.IsBalanced)
        {
            throw new InvalidOperationException(
                $"Entry is {Math.Abs(entry.OutBy):N2} out of balance and cannot be posted.");
        }

        // An entry that brings an id keeps it; only an empty id draws the next "JE" number.
        var id = entry.Id.Length > 0
            ? entry.Id
            : await NextNumberAsync("journal", "JE", ct).ConfigureAwait(false);
        var posted = entry with { Id = id };
        await _journal.InsertOneAsync(JournalEntryDocument.From(posted), cancellationToken: ct).ConfigureAwait(false);
        return posted;
    }

    /// <summary>
    /// Entries one operational event produced — the engagement being billed, the line of a
    /// payroll run paying someone. Matches the source module and key, never the posting:
    /// "does this settlement have entries yet" is the question asked before posting.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntry>> JournalBySourceAsync(
        string module, string key, CancellationToken ct = default)
    {
        var entries = await _journal
            .Find(j => j.SourceModule == module && j.SourceKey == key)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return entries.Select(d => d.ToDomain()).ToList();
    }
}
