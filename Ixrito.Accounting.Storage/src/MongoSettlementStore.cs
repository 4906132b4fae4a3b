using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Persistence;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// The settlement against the documents in their own collections (§4). Allocations live in their own collection, so what is
/// open is each document's total less the live allocations against it. That figure is read, not stored as a flag. Only
/// <c>Sent</c>/<c>Approved</c>/<c>Scheduled</c> documents take settlement (§4b).
/// </summary>
public sealed class MongoSettlementStore : ISettlementStore
{
    private readonly IMongoCollection<AllocationDocument> _allocations;
    private readonly IMongoCollection<ReceiptDocument> _receipts;
    private readonly IMongoCollection<PaymentDocument> _payments;
    private readonly IMongoCollection<OffsetDocument> _offsets;
    private readonly IMongoCollection<InvoiceDocument> _invoices;
    private readonly IMongoCollection<BillDocument> _bills;
    private readonly IMongoCollection<OrganizationDocument> _organizations;
    private readonly IMongoCollection<JournalEntryDocument> _journal;
    private readonly IMongoCollection<CounterDocument> _counters;
    private readonly TimeProvider _clock;

    /// <summary>The client settings behind the store's collections.</summary>
    internal MongoClientSettings ClientSettings => _allocations.Database.Client.Settings;

    /// <summary>The database the collections live in.</summary>
    public string DatabaseName { get; }

    /// <summary>
    /// When no database name is given, it is resolved from "accounting". When no clock is given,
    /// the system clock is used.
    /// </summary>
    public MongoSettlementStore(string connectionString, string? database = null, TimeProvider? clock = null)
    {
        DatabaseName = database ?? DocumentDatabaseName.Resolve("accounting");
        IMongoDatabase store = DocumentDatabase.Connect(connectionString, DatabaseName);
        _allocations = store.GetCollection<AllocationDocument>("allocations");
        _receipts = store.GetCollection<ReceiptDocument>("receipts");
        _payments = store.GetCollection<PaymentDocument>("payments");
        _offsets = store.GetCollection<OffsetDocument>("offsets");
        _invoices = store.GetCollection<InvoiceDocument>("invoices");
        _bills = store.GetCollection<BillDocument>("bills");
        _organizations = store.GetCollection<OrganizationDocument>("organizations");
        _journal = store.GetCollection<JournalEntryDocument>("journal");
        _counters = store.GetCollection<CounterDocument>("counters");
        _clock = clock ?? TimeProvider.System;
    }

    internal async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // This compound index serves lookups by document and reversed flag.
        await _allocations.Indexes.CreateOneAsync(new CreateIndexModel<AllocationDocument>(
            Builders<AllocationDocument>.IndexKeys.Ascending(a => a.DocumentId).Ascending(a => a.IsReversed)), cancellationToken: ct).ConfigureAwait(false);
        // This index serves the lookups by settlement id in ReverseAsync.
        await _allocations.Indexes.CreateOneAsync(new CreateIndexModel<AllocationDocument>(
            Builders<AllocationDocument>.IndexKeys.Ascending(a => a.SettlementId)), cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>The organization's own <c>Sent</c> invoices that are still open, with their live allocations (§4b).</summary>
    public Task<IReadOnlyList<SettleableDocument>> OpenInvoicesAsync(string organizationId, CancellationToken ct = default)
        => OpenAsync(organizationId, invoices: true, ct);

    /// <summary>The organization's own <c>Approved</c>/<c>Scheduled</c> bills that are still open, with their live allocations (§4b).</summary>
    public Task<IReadOnlyList<SettleableDocument>> OpenApprovedBillsAsync(string organizationId, CancellationToken ct = default)
        => OpenAsync(organizationId, invoices: false, ct);

    private async Task<IReadOnlyList<SettleableDocument>> OpenAsync(string organizationId, bool invoices, CancellationToken ct)
    {
        // Every live allocation is loaded, not only this organization's, and is matched to
        // documents by number in Settleable.
        IReadOnlyList<Allocation> allocations = await LiveAsync(ct).ConfigureAwait(false);
        IEnumerable<(string Number, string Related, DocumentLine[] Lines)> docs = invoices
            ? (await _invoices.Find(i => i.Customer == organizationId && i.Status == "Sent").ToListAsync(ct).ConfigureAwait(false))
                .Select(d => (d.Number, organizationId, d.Lines.Select(l => l.ToDomain()).ToArray()))
            : (await _bills.Find(b => b.Vendor == organizationId && (b.Status == "Approved" || b.Status == "Scheduled"))
                .ToListAsync(ct).ConfigureAwait(false))
                .Select(b => (b.Number, organizationId, b.Lines.Select(l => l.ToDomain()).ToArray()));
        return Settleable(docs, allocations);
    }

    private static IReadOnlyList<SettleableDocument> Settleable(IEnumerable<(string Number, string Related, DocumentLine[] Lines)> docs, IReadOnlyList<Allocation> allocations)
    {
        List<SettleableDocument> settleable = [];
        // A document is matched to allocations by exact number equality. A document with no
        // allocations stays in the list if IsOpen holds.
        settleable.AddRange(docs.Select(d => new SettleableDocument(d.Number, d.Related, d.Lines, [.. allocations.Where(a => a.DocumentId == d.Number)])).Where(d => d.IsOpen));
        return settleable;
    }

    /// <summary>Every receipt with its allocations.</summary>
    public async Task<IReadOnlyList<Receipt>> ReceiptsAsync(CancellationToken ct = default)
    {
        List<ReceiptDocument> docs = await _receipts.Find(_ => true).ToListAsync(ct).ConfigureAwait(false);

        // Only allocations written by receipts, so a settlement of another kind that shares an id is not read as this receipt's.
        ILookup<string, Allocation> written = await WrittenAsync(SettlementKind.Receipt, ct).ConfigureAwait(false);
        List<Receipt> receipts = [];
        receipts.AddRange(docs.Select(d => d.ToDomain(AllocationsOf(d.Id, written))));
        return receipts;
    }

    /// <summary>Every payment with the allocations written by payments.</summary>
    public async Task<IReadOnlyList<Payment>> PaymentsAsync(CancellationToken ct = default)
    {
        List<PaymentDocument> docs = await _payments.Find(_ => true).ToListAsync(ct).ConfigureAwait(false);
        ILookup<string, Allocation> written = await WrittenAsync(SettlementKind.Payment, ct).ConfigureAwait(false);
        List<Payment> payments = [];
        payments.AddRange(docs.Select(d => d.ToDomain(AllocationsOf(d.Id, written))));
        return payments;
    }

    /// <summary>Every allocation written by a kind of settlement, grouped by the settlement that made it.</summary>
    private async Task<ILookup<string, Allocation>> WrittenAsync(SettlementKind kind, CancellationToken ct)
    {
        string name = kind.ToString();
        // Kind is stored as the enum member name, so renaming a SettlementKind member stops the
        // match with allocations already stored.
        List<AllocationDocument> docs = await _allocations.Find(a => a.Kind == name).ToListAsync(ct).ConfigureAwait(false);
        return docs.Select(d => d.ToDomain()).ToLookup(a => a.SettlementId);
    }

    /// <summary>
    /// Everything written against one settlement, reversed or not. A settlement's own reading names its kind, or two
    /// settlements of different kinds that share an id will each take the other's allocations.
    /// </summary>
    internal static IReadOnlyList<Allocation> AllocationsOf(string settlementId, ILookup<string, Allocation> written)
    {
        List<Allocation> allocations = [];
        // A lookup returns an empty sequence for a missing key, so a settlement with no
        // allocations yields an empty list rather than an error.
        allocations.AddRange(written[settlementId]);
        return allocations;
    }

    private async Task<IReadOnlyList<Allocation>> LiveAsync(CancellationToken ct)
    {
        List<AllocationDocument> docs = await _allocations.Find(a => !a.IsReversed).ToListAsync(ct).ConfigureAwait(false);
        List<Allocation> live = [];
        live.AddRange(docs.Select(d => d.ToDomain()));
        return live;
    }

    /// <summary>Records a receipt with its allocations and marks the invoices it settles paid (§14.8).</summary>
    public async Task<Receipt> SaveReceiptAsync(Receipt receipt, CancellationToken ct = default)
    {
        // Allocations go in before the paid check, because MarkPaidAsync works out what is
        // outstanding from the allocations stored in the collection, not from the receipt in hand.
        await WriteAllocationsAsync(receipt.Allocations, ct).ConfigureAwait(false);
        await _receipts.ReplaceOneAsync(r => r.Id == receipt.Id, ReceiptDocument.From(receipt), new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
        await MarkPaidAsync(receipt.Allocations, ct).ConfigureAwait(false);
        return receipt;
    }

    /// <summary>Once the allocations a settlement added leave nothing outstanding on a <c>Sent</c> invoice, it is marked paid in the same call (§14.8).</summary>
    private async Task MarkPaidAsync(IEnumerable<Allocation> allocations, CancellationToken ct)
    {
        // Ordinal distinct removes duplicate document numbers, since several allocations can hit
        // one document. An empty set skips all reads.
        List<string> touched = [.. allocations.Select(a => a.DocumentId).Distinct(StringComparer.Ordinal)];
        if (touched.Count == 0)
        {
            return;
        }

        List<InvoiceDocument> invoices = await _invoices.Find(i => touched.Contains(i.Number) && i.Status == "Sent").ToListAsync(ct).ConfigureAwait(false);
        if (invoices.Count == 0)
        {
            return;
        }

        IReadOnlyList<Allocation> live = await LiveAsync(ct).ConfigureAwait(false);
        // An outstanding amount of zero or less counts as settled, so an overallocated invoice is
        // also marked paid.
        List<string> settled = [.. invoices.Where(i => i.ToSummary(live).Outstanding <= 0m).Select(i => i.Number)];
        if (settled.Count > 0)
        {
            // Status is checked again in the filter, so an invoice that left Sent between the read
            // and this write is not set to Paid.
            await _invoices.UpdateManyAsync(i => settled.Contains(i.Number) && i.Status == "Sent",
                Builders<InvoiceDocument>.Update.Set(i => i.Status, "Paid"), cancellationToken: ct).ConfigureAwait(false);
        }
    }

    public async Task<Payment> SavePaymentAsync(Payment payment, CancellationToken ct = default)
    {
        await WriteAllocationsAsync(payment.Allocations, ct).ConfigureAwait(false);
        await _payments.ReplaceOneAsync(p => p.Id == payment.Id, PaymentDocument.From(payment), new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
        await MarkBillsPaidAsync(payment.Allocations, ct).ConfigureAwait(false);
        return payment;
    }

    /// <summary>
    /// Records an offset with <b>both</b> its funding and its applied allocations, posts its contra entry, and marks the
    /// invoices and bills it settles paid (§14.6).
    /// </summary>
    /// <exception cref="InvalidOperationException">The offset pool refuses the offset.</exception>
    public async Task<Offset> SaveOffsetAsync(Offset offset, CancellationToken ct = default)
    {
        // This check runs before any write, so a refused offset leaves no allocations, offset or
        // journal entry behind.
        string? refused = OffsetPool.Refuse(offset);
        if (refused != null)
        {
            throw new InvalidOperationException(refused);
        }

        // Both sides are written so each invoice and bill the offset touches has its own
        // allocation in the open figures.
        await WriteAllocationsAsync([.. offset.Funding, .. offset.Applied], ct).ConfigureAwait(false);
        await _offsets.ReplaceOneAsync(o => o.Id == offset.Id, OffsetDocument.From(offset), new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
        await PostContraAsync(offset, ct).ConfigureAwait(false);
        await MarkPaidAsync(offset.Funding, ct).ConfigureAwait(false);
        await MarkBillsPaidAsync(offset.Applied, ct).ConfigureAwait(false);
        return offset;
    }

    private async Task PostContraAsync(Offset offset, CancellationToken ct)
    {
        IReadOnlyList<(string Account, decimal Debit, string Credit)> movements =
            OffsetPool.Postings(offset, LedgerAccounts.PayableControl, LedgerAccounts.ReceivableControl);
        string number = await NextNumberAsync("journal", "JE", ct).ConfigureAwait(false);
        // Each posting uses the account for both of its first two fields. The entry records
        // "Offsets" and the offset id as its source, which is what ReverseContraAsync searches on.
        JournalEntry entry = new(number, offset.At, $"Offset {offset.Id} — {offset.OrganizationId}",
            movements.Select(m => new Posting(m.Account, m.Account, m.Debit, m.Credit)).ToArray(), "Offsets", offset.Id);

        // The contra entry must balance before it is written.
        if (!entry.IsBalanced)
        {
            throw new InvalidOperationException(
                $"Offset {offset.Id} would post {Math.Abs(entry.OutBy):N2} out of balance.");
        }

        await _journal.InsertOneAsync(JournalEntryDocument.From(entry), cancellationToken: ct).ConfigureAwait(false);
    }

    private async Task<string> NextNumberAsync(string sequence, string prefix, CancellationToken ct)
    {
        // The increment is one atomic upsert, so two concurrent callers never get the same number.
        // The first call creates the counter with Next = 1, giving "JE-0001". The format pads to
        // four digits and widens after that, so 10000 gives "JE-10000".
        CounterDocument counter = await _counters.FindOneAndUpdateAsync(c => c.Id == sequence,
            Builders<CounterDocument>.Update.Inc(c => c.Next, 1L),
            new FindOneAndUpdateOptions<CounterDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After }, ct)
            .ConfigureAwait(false);
        // The counter value is read after the increment, so the first number handed out is 1, not
        // 0.
        return $"{prefix}-{counter.Next:0000}";
    }

    private async Task WriteAllocationsAsync(IReadOnlyList<Allocation> allocations, CancellationToken ct)
    {
        // This early return means an empty set of allocations causes no insert call at all.
        if (allocations.Count == 0)
        {
            return;
        }

        await _allocations.InsertManyAsync(allocations.Select(AllocationDocument.From), cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>Reverses a settlement, reversing its allocations and so reopening the documents it paid — reversal, never deletion (§2).</summary>
    public async Task ReverseAsync(SettlementKind kind, string id, CancellationToken ct = default)
    {
        // Allocations are flagged reversed first, because the reopen step further down reads them
        // back by settlement id, and the open figures elsewhere read only allocations that are not
        // reversed. Only allocations carrying this id and written by this kind are flagged.
        string name = kind.ToString();
        await _allocations.UpdateManyAsync(a => a.SettlementId == id && a.Kind == name, Builders<AllocationDocument>.Update.Set(a => a.IsReversed, true), cancellationToken: ct).ConfigureAwait(false);
        UpdateDefinition<ReceiptDocument> receiptReversal = Builders<ReceiptDocument>.Update.Set(r => r.IsReversed, true);
        // Any kind other than Receipt or Payment is handled as an offset, including its contra
        // entry.
        switch (kind)
        {
            case SettlementKind.Receipt:
                await _receipts.UpdateOneAsync(r => r.Id == id, receiptReversal, cancellationToken: ct).ConfigureAwait(false);
                break;
            case SettlementKind.Payment:
                await _payments.UpdateOneAsync(p => p.Id == id, Builders<PaymentDocument>.Update.Set(p => p.IsReversed, true), cancellationToken: ct).ConfigureAwait(false);
                break;
            default:
                await _offsets.UpdateOneAsync(o => o.Id == id, Builders<OffsetDocument>.Update.Set(o => o.IsReversed, true), cancellationToken: ct).ConfigureAwait(false);
                await ReverseContraAsync(id, ct).ConfigureAwait(false);
                break;
        }

        // Every document the settlement's allocations covered is reopened; a reversed offset reopens both sides.
        List<string> reopened = await _allocations.Find(a => a.SettlementId == id && a.Kind == name)
            .Project(a => a.DocumentId).ToListAsync(ct).ConfigureAwait(false);
        if (reopened.Count > 0)
        {
            // Only documents now marked Paid change. A document that is still Sent or Approved
            // stays as it is. A reopened bill goes back to Approved even if it was Scheduled
            // before it was paid.
            await _invoices.UpdateManyAsync(i => reopened.Contains(i.Number) && i.Status == "Paid",
                Builders<InvoiceDocument>.Update.Set(i => i.Status, "Sent"), cancellationToken: ct).ConfigureAwait(false);
            await _bills.UpdateManyAsync(b => reopened.Contains(b.Number) && b.Status == "Paid",
                Builders<BillDocument>.Update.Set(b => b.Status, "Approved"), cancellationToken: ct).ConfigureAwait(false);
        }
    }

    /// <summary>Once the allocations a settlement added fully cover a bill it is paid, in the same call (§14.8) — the counterpart to <see cref="MarkPaidAsync"/>.</summary>
    private async Task MarkBillsPaidAsync(IEnumerable<Allocation> allocations, CancellationToken ct)
    {
        List<string> touched = [.. allocations.Select(a => a.DocumentId).Distinct(StringComparer.Ordinal)];
        if (touched.Count == 0)
        {
            return;
        }

        List<BillDocument> bills = await _bills.Find(b => touched.Contains(b.Number)
            && (b.Status == "Approved" || b.Status == "Scheduled")).ToListAsync(ct).ConfigureAwait(false);
        if (bills.Count == 0)
        {
            return;
        }

        IReadOnlyList<Allocation> live = await LiveAsync(ct).ConfigureAwait(false);
        // A remaining amount of zero or less counts as settled. The status filter below is
        // repeated for the same reason as for invoices.
        List<string> settled = [.. bills.Where(b => b.Remaining(live) <= 0m).Select(b => b.Number)];
        if (settled.Count > 0)
        {
            await _bills.UpdateManyAsync(b => settled.Contains(b.Number)
                    && (b.Status == "Approved" || b.Status == "Scheduled"),
                Builders<BillDocument>.Update.Set(b => b.Status, "Paid"), cancellationToken: ct).ConfigureAwait(false);
        }
    }

    /// <summary>Reverses an offset's contra entry, as its own entry: reversal, never deletion (§2).</summary>
    private async Task ReverseContraAsync(string offsetId, CancellationToken ct)
    {
        List<JournalEntry> entries = (await _journal.Find(j => j.SourceModule == "Offsets" && j.SourceKey == offsetId)
            .ToListAsync(ct).ConfigureAwait(false)).Select(d => d.ToDomain()).ToList();
        // The original entry is the one that is not itself a reversal. If there is none, or a
        // reversal of it already exists, nothing is posted, so reversing the same offset twice
        // posts one reversal only.
        JournalEntry? posted = entries.FirstOrDefault(e => e.ReversalOf is null);
        if (posted is null || entries.Any(e => e.ReversalOf == posted.Id))
        {
            return;
        }

        // The reversal takes a fresh number from the same journal counter as normal entries, so it
        // never reuses the original's number.
        JournalEntry reversal = JournalService.ReversalOf(posted, DateOnly.FromDateTime(DateTime.UtcNow)) with
        {
            Id = await NextNumberAsync("journal", "JE", ct).ConfigureAwait(false),
        };
        await _journal.InsertOneAsync(JournalEntryDocument.From(reversal), cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>Organizations with more than one role and open documents on both sides (§4c) — the counterparties to offset with.</summary>
    public async Task<IReadOnlyList<string>> OffsettableOrganizationsAsync(CancellationToken ct = default)
    {
        // Only organizations holding more than one role can have documents on both sides.
        List<string> pooling = await _organizations.Find(o => o.Roles.Count > 1).Project(o => o.Id).ToListAsync(ct).ConfigureAwait(false);
        List<string> offsettable = [];
        foreach (string id in pooling)
        {
            // The && short-circuits, so bills are read only when open invoices exist. Each call
            // reloads all live allocations, so the cost grows with organizations times
            // allocations.
            if ((await OpenInvoicesAsync(id, ct).ConfigureAwait(false)).Count > 0
                && (await OpenApprovedBillsAsync(id, ct).ConfigureAwait(false)).Count > 0)
            {
                offsettable.Add(id);
            }
        }

        return offsettable;
    }

    internal DateTime Now => _clock.GetUtcNow().UtcDateTime;
}
