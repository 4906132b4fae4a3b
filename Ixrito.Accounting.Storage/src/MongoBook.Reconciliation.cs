/*
 * Reads reconciliation sessions, proposes journal entries for their unmatched bank lines, and
 * marks a session finished. MatchProposalsAsync loads the session through ReconciliationAsync,
 * which throws KeyNotFoundException for an unknown id. It then compares each open line against
 * postings on the session's account in recent journal entries, matching on parsed amount alone.
 */
using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Books;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>The ids of every reconciliation, latest period first.</summary>
    public async Task<IReadOnlyList<string>> ReconciliationIdsAsync(CancellationToken ct = default)
        => await _reconciliations
            .Find(Builders<ReconciliationDocument>.Filter.Empty)
            .SortByDescending(r => r.Period)
            .Project(r => r.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);

    /// <summary>One reconciliation. <exception cref="KeyNotFoundException">No such reconciliation.</exception></summary>
    public async Task<Reconciliation> ReconciliationAsync(string id, CancellationToken ct = default)
        => (await _reconciliations.Find(r => r.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"No reconciliation {id}."))
            .ToDomain();

    /// <summary>
    /// For each unmatched bank line, the first of the latest 500 journal entries with a posting
    /// of the same amount on the reconciled account.
    /// </summary>
    public async Task<IReadOnlyList<MatchProposal>> MatchProposalsAsync(string id, CancellationToken ct = default)
    {
        var session = await ReconciliationAsync(id, ct).ConfigureAwait(false);
        var open = session.Lines.Where(l => !l.IsMatched).ToArray();
        // A session with every line matched returns no proposals without querying the journal.
        if (open.Length == 0)
        {
            return [];
        }

        // Newest first, so FirstOrDefault below picks the most recent entry that fits.
        var recent = await _journal
            .Find(Builders<JournalEntryDocument>.Filter.Empty)
            .SortByDescending(j => j.Date)
            .Limit(500)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        var proposals = new List<MatchProposal>();
        foreach (var line in open)
        {
            // A match needs the same account code and an equal decimal amount, sign included. An
            // entry is not removed once proposed, so two open lines with the same amount can both
            // be given the same entry.
            var entry = recent.FirstOrDefault(e => e.Postings.Any(p =>
                p.AccountCode == session.AccountCode && Money.Parse(p.Amount) == line.Amount));
            // A line with no fitting entry gets no proposal, so the result can be shorter than the
            // open lines.
            if (entry != null)
            {
                proposals.Add(new MatchProposal(line.Id, entry.Id, entry.Description, line.Amount, "amount matches"));
            }
        }

        return proposals;
    }

    /// <summary>Marks a reconciliation finished as of now.</summary>
    public Task FinishReconciliationAsync(string id, CancellationToken ct = default)
        => _reconciliations.UpdateOneAsync(
            r => r.Id == id, Builders<ReconciliationDocument>.Update.Set<DateTime?>(r => r.FinishedOn, Now),
            cancellationToken: ct);
}
