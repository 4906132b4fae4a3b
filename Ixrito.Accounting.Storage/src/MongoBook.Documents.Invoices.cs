using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Settlement;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>Every invoice, newest first. Money is read from its text form before any sum.</summary>
    public async Task<IReadOnlyList<InvoiceSummary>> InvoicesAsync(CancellationToken ct = default)
    {
        var docs = await _invoices
            .Find(Builders<InvoiceDocument>.Filter.Empty)
            .SortByDescending(i => i.Issued)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // One query for every allocation in scope, grouped per invoice in memory — not one
        // query per invoice, the shape that falls over as receipts build up.
        var allocations = await LiveAllocationsAsync(ct).ConfigureAwait(false);
        return docs.Select(d => d.ToSummary(allocations)).ToList();
    }

    /// <summary>
    /// Reversed allocations are left out, so a reversed receipt raises the outstanding amount
    /// again.
    /// </summary>
    private async Task<IReadOnlyList<Allocation>> LiveAllocationsAsync(CancellationToken ct)
        => (await _allocations
            .Find(a => !a.IsReversed)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToDomain()).ToList();

    private async Task<IReadOnlyList<Allocation>> AllocationsForAsync(string documentId, CancellationToken ct)
        => (await _allocations
            .Find(a => a.DocumentId == documentId && !a.IsReversed)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(d => d.ToDomain()).ToList();

    /// <summary>
    /// The overview's figures: outstanding total, count overdue, its sum. Every amount is
    /// read from its text form before it is summed.
    /// </summary>
    public async Task<InvoiceTotals> InvoiceTotalsAsync(CancellationToken ct = default)
    {
        var today = Today;
        var docs = await _invoices
            .Find(Builders<InvoiceDocument>.Filter.Empty)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        var allocations = await LiveAllocationsAsync(ct).ConfigureAwait(false);
        var summaries = docs.Select(d => d.ToSummary(allocations)).ToArray();
        var outstanding = summaries.Sum(s => s.Outstanding);
        var overdue = summaries.Where(s => s.IsOverdue(DateOnly.FromDateTime(today))).ToArray();
        return new InvoiceTotals(outstanding, overdue.Length, overdue.Sum(s => s.Outstanding));
    }

    /// <summary>One invoice with its lines and the live allocations against it.</summary>
    /// <exception cref="KeyNotFoundException">No such invoice.</exception>
    public async Task<InvoiceDetail> InvoiceAsync(string number, CancellationToken ct = default)
    {
        var doc = await _invoices.Find(i => i.Number == number).FirstOrDefaultAsync(ct).ConfigureAwait(false)
                  ?? throw new KeyNotFoundException($"No invoice {number}.");
        // An allocation's DocumentId holds the invoice number, not a database id.
        var allocations = await AllocationsForAsync(number, ct).ConfigureAwait(false);
        return doc.ToDetail(allocations);
    }

    /// <summary>
    /// Records receipt lines for an invoice — as many as the amount reaches, in invoice
    /// order — and re-reads the invoice so the caller gets the truth rather than its own
    /// arithmetic.
    /// </summary>
    public async Task<InvoiceDetail> RecordInvoicePaymentAsync(
        string number, decimal amount, CancellationToken ct = default)
    {
        var doc = await _invoices.Find(i => i.Number == number).FirstOrDefaultAsync(ct).ConfigureAwait(false)
                  ?? throw new KeyNotFoundException($"No invoice {number}.");
        var existing = await AllocationsForAsync(number, ct).ConfigureAwait(false);
        if (doc.Status == "Void")
        {
            return doc.ToDetail(existing);
        }
        var lines = doc.Lines.Select(l => l.ToDomain()).ToArray();
        // Lines with balance left, in invoice order; the settlement decides how the amount
        // falls across them and writes one row per line it touched.
        var open = lines.Select(l => (l.Id, Outstanding: Outstanding.OfLine(l, existing)))
            .Where(x => x.Outstanding > 0);
        // One receipt number groups every row this payment writes, and each row id is that number,
        // the invoice number and the line id.
        var settlementId = await NextNumberAsync("receipt", "RCT", ct).ConfigureAwait(false);
        var allocations = Spread.Down(open, amount)
            .Select(t => new AllocationDocument
            {
                Id = $"{settlementId}-{number}-{t.Item1}", SettlementId = settlementId,
                Kind = "Receipt", DocumentId = number, LineId = t.Item1,
                Amount = Money.Write(t.Item2), At = Now
            })
            .ToList();
        // An amount of zero, or an invoice with nothing outstanding, writes no rows;
        // InsertManyAsync would fail on an empty batch.
        if (allocations.Count > 0)
        {
            await _allocations.InsertManyAsync(allocations, cancellationToken: ct).ConfigureAwait(false);
        }

        // The status just derives from what is left — paid exactly when nothing is — so it is
        // written here rather than left to go stale against the live allocations.
        var settled = await AllocationsForAsync(number, ct).ConfigureAwait(false);
        // Allocations are re-read after the insert, so the check also sees receipts another
        // request wrote in the meantime.
        if (Outstanding.OfDocument(lines, settled) <= 0)
        {
            // This write only ever sets "Paid"; nothing here moves an invoice back from Paid.
            await _invoices.UpdateOneAsync(
                i => i.Number == number && i.Status != "Void",
                Builders<InvoiceDocument>.Update.Set(i => i.Status, "Paid"),
                cancellationToken: ct).ConfigureAwait(false);
        }

        return await InvoiceAsync(number, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps an invoice and its lines as a draft, numbered in the server's own sequence.
    /// </summary>
    public async Task<InvoiceDetail> CreateInvoiceAsync(
        InvoiceSummary draft, IReadOnlyList<DocumentLine> lines, CancellationToken ct = default)
    {
        var number = await NextNumberAsync("invoice", "INV", ct).ConfigureAwait(false);
        var doc = InvoiceDocument.From(draft with { Number = number, Status = InvoiceStatus.Draft }, lines);
        await _invoices.InsertOneAsync(doc, cancellationToken: ct).ConfigureAwait(false);
        return doc.ToDetail([]);
    }

    /// <summary>
    /// Keeps the draft's edited fields and replaces its lines — and only a draft. The guard
    /// rides the filter rather than an earlier read, so two editors cannot both win or edit a
    /// document that was sent while their form was open.
    /// </summary>
    public async Task<InvoiceDetail?> UpdateDraftInvoiceAsync(
        InvoiceSummary draft, IReadOnlyList<DocumentLine> lines, CancellationToken ct = default)
    {
        var doc = InvoiceDocument.From(draft, lines);
        var updated = await _invoices
            .UpdateOneAsync(InvoiceWrites.StillADraft(draft.Number), InvoiceWrites.ReplaceDraftFields(doc),
                cancellationToken: ct)
            .ConfigureAwait(false);
        // No match means the number is gone or the invoice is no longer a draft, and the caller
        // gets null instead of an exception.
        return updated.MatchedCount == 0 ? null : await InvoiceAsync(draft.Number, ct).ConfigureAwait(false);
    }

    /// <summary>Voids a sent invoice.</summary>
    /// <exception cref="InvalidOperationException">No sent invoice with that number.</exception>
    public async Task<InvoiceDetail> VoidInvoiceAsync(string number, CancellationToken ct = default)
    {
        // The status condition rides the filter, so only a "Sent" invoice is voided; drafts and
        // paid invoices are refused.
        var doc = await _invoices.FindOneAndUpdateAsync(
            i => i.Number == number && i.Status == "Sent",
            Builders<InvoiceDocument>.Update.Set(i => i.Status, "Void"),
            new FindOneAndUpdateOptions<InvoiceDocument> { ReturnDocument = ReturnDocument.After },
            ct).ConfigureAwait(false)
                  ?? throw new InvalidOperationException($"{number} is not a sent invoice, so it was not voided.");
        var allocations = await AllocationsForAsync(number, ct).ConfigureAwait(false);
        return doc.ToDetail(allocations);
    }

    /// <summary>Removes a draft invoice outright.</summary>
    /// <exception cref="InvalidOperationException">The invoice is not a draft, so it cannot be deleted.</exception>
    public async Task DeleteInvoiceAsync(string number, CancellationToken ct = default)
    {
        const string draft = nameof(InvoiceStatus.Draft);
        // Deletion happens only when the status is Draft, checked in the same atomic step as the
        // delete.
        var result = await _invoices.DeleteOneAsync(i => i.Number == number && i.Status == draft, ct)
            .ConfigureAwait(false);
        if (result.DeletedCount == 0)
        {
            throw new InvalidOperationException($"{number} is not a draft, so it was not deleted.");
        }
    }

    /// <summary>
    /// Records a delivery attempt and, where it was accepted, advances the invoice out of the
    /// draft bucket. Stored whole rather than as flags so a later read cannot drift from the
    /// moment it describes.
    /// </summary>
    public async Task<InvoiceDetail> RecordInvoiceDeliveryAsync(
        string number, InvoiceDelivery delivery, CancellationToken ct = default)
    {
        var update = Builders<InvoiceDocument>.Update.Set(i => i.LastDelivery, InvoiceDeliveryDocument.From(delivery));
        var doc = await _invoices.FindOneAndUpdateAsync(
                      Builders<InvoiceDocument>.Filter.Eq(i => i.Number, number), update,
                      new FindOneAndUpdateOptions<InvoiceDocument> { ReturnDocument = ReturnDocument.After }, ct)
                  .ConfigureAwait(false)
                  ?? throw new KeyNotFoundException($"No invoice {number}.");
        // Goes by the status that came back from the update, so an invoice already sent is left as
        // it is.
        if (delivery.Accepted && doc.Status == nameof(InvoiceStatus.Draft))
        {
            // The filter checks Draft again, so a status change since the read above is not
            // overwritten.
            await _invoices.UpdateOneAsync(i => i.Number == number && i.Status == "Draft",
                Builders<InvoiceDocument>.Update.Set(i => i.Status, "Sent"), cancellationToken: ct)
                .ConfigureAwait(false);
        }

        return await InvoiceAsync(number, ct).ConfigureAwait(false);
    }
}
