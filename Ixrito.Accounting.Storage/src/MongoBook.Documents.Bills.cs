using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Settlement;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>Every bill, oldest due first.</summary>
    public async Task<IReadOnlyList<BillSummary>> BillsAsync(CancellationToken ct = default)
        => (await _bills
            .Find(Builders<BillDocument>.Filter.Empty)
            .SortBy(b => b.Due)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToSummary()).ToList();

    /// <summary>Keeps a bill and its lines, numbered in the server's own sequence.</summary>
    public async Task<BillDetail> CreateBillAsync(
        BillSummary bill, IReadOnlyList<DocumentLine> lines, CancellationToken ct = default)
    {
        // The number is taken before the insert; if the insert fails, that number is skipped and
        // never reused.
        var number = await NextNumberAsync("bill", "BILL", ct).ConfigureAwait(false);
        // Whatever number and status the caller sent are replaced: a new bill always starts as a
        // Draft under the server's number.
        var doc = BillDocument.From(bill with { Number = number, Status = BillStatus.Draft });
        doc.Lines = lines.Select(DocumentLineDocument.From).ToList();
        await _bills.InsertOneAsync(doc, cancellationToken: ct).ConfigureAwait(false);
        return doc.ToDetail([]);
    }

    /// <summary>One bill, by number. <exception cref="KeyNotFoundException">No such bill.</exception></summary>
    public async Task<BillDetail> BillAsync(string number, CancellationToken ct = default)
        => (await _bills
            .Find(b => b.Number == number)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"No bill {number}."))
            .ToDetail([]);

    /// <summary>
    /// Marks a bill cleared for payment — and only a bill awaiting approval that has its
    /// source document. <exception cref="InvalidOperationException">Not approvable.</exception>
    /// </summary>
    public async Task ApproveBillAsync(string number, CancellationToken ct = default)
    {
        // The status and document checks sit in the filter, so the check and the write are one
        // atomic step and a concurrent change cannot slip between them.
        var result = await _bills.UpdateOneAsync(
            b => b.Number == number && b.Status == "ToApprove" && b.HasDocument,
            Builders<BillDocument>.Update.Set(b => b.Status, "Approved"),
            cancellationToken: ct).ConfigureAwait(false);
        if (result.MatchedCount == 0)
        {
            throw new InvalidOperationException(
                $"{number} cannot be approved: it is not awaiting approval, or has no document.");
        }
    }

    /// <summary>
    /// Claims a run's bills under a new pay-run number: each bill must still be
    /// <b>Approved</b> and unclaimed.
    /// </summary>
    /// <exception cref="InvalidOperationException">A bill changed since the page read it.</exception>
    public async Task<string> CommitPayRunAsync(
        IReadOnlyList<string> billNumbers, CancellationToken ct = default)
    {
        var number = await NextNumberAsync("payRun", "PR", ct).ConfigureAwait(false);
        // Only bills still Approved and not yet in a run are claimed; the update marks them
        // Scheduled under this run's number.
        var claimed = await _bills.UpdateManyAsync(
            b => billNumbers.Contains(b.Number) && b.Status == "Approved" && b.PayRunNumber == null,
            Builders<BillDocument>.Update.Set(b => b.PayRunNumber, number)
                .Set(b => b.Status, "Scheduled"),
            cancellationToken: ct).ConfigureAwait(false);
        // A short count throws, and bills already claimed under this run number are returned to
        // Approved and unclaimed first. Duplicate numbers in the list count once.
        var wanted = billNumbers.Distinct().Count();
        if (claimed.ModifiedCount != wanted)
        {
            await _bills.UpdateManyAsync(
                b => b.PayRunNumber == number,
                Builders<BillDocument>.Update.Set(b => b.PayRunNumber, null)
                    .Set(b => b.Status, "Approved"),
                cancellationToken: CancellationToken.None).ConfigureAwait(false);
            throw new InvalidOperationException(
                $"Only {claimed.ModifiedCount} of {wanted} bills could be claimed for " +
                "the run — reload and try again.");
        }

        return number;
    }
}
