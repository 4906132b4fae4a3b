using Ixrito.Accounting.Application.Parties;

namespace Ixrito.Accounting.Application.Settlement;

/// <summary>
/// Validates receipts, payments and offsets before handing them to the store; a refusal returns a
/// reason and never calls the store.
/// </summary>
public sealed class SettlementService
{
    private readonly ISettlementStore store;
    private readonly IBook book;

    public SettlementService(ISettlementStore store, IBook book)
    {
        this.store = store;
        this.book = book;
    }

    /// <summary>
    /// The single enforcement point for a receipt: a receipt must not over-allocate, must name
    /// the line it pays, and must not charge more to a document than it still owes.
    /// Every failure returns a reason and persists nothing.
    /// </summary>
    public async Task<SettlementOutcome<Receipt>> ReceiveAsync(
        Receipt receipt,
        IReadOnlyList<SettleableDocument> invoices,
        CancellationToken ct = default)
    {
        // Refusal comes before saving, so the store sees only receipts that passed every check.
        string? refusal = Refuse(
            receipt.Amount, receipt.Allocations, invoices, "A receipt");
        if (refusal is not null)
        {
            return new SettlementOutcome<Receipt>(Saved: null, Refusal: refusal);
        }

        return new SettlementOutcome<Receipt>(
            Saved: await store.SaveReceiptAsync(receipt, ct).ConfigureAwait(false),
            Refusal: null);
    }

    /// <summary>
    /// Same rules as a receipt, with bills as the open documents and "A payment" named in the
    /// reasons.
    /// </summary>
    public async Task<SettlementOutcome<Payment>> SendAsync(
        Payment payment,
        IReadOnlyList<SettleableDocument> bills,
        CancellationToken ct = default)
    {
        string? refusal = Refuse(
            payment.Amount, payment.Allocations, bills, "A payment");
        if (refusal is not null)
        {
            return new SettlementOutcome<Payment>(Saved: null, Refusal: refusal);
        }

        return new SettlementOutcome<Payment>(
            Saved: await store.SavePaymentAsync(payment, ct).ConfigureAwait(false),
            Refusal: null);
    }

    /// <summary>
    /// An offset is two refusals at once: the pool can cover what it takes, and every line it
    /// takes from actually sits on an open document of the kind its side names. Either failing
    /// refuses the whole offset — a half-applied offset is not a settlement.
    /// </summary>
    public async Task<SettlementOutcome<Offset>> OffsetAsync(
        Offset offset,
        IReadOnlyList<SettleableDocument> invoices,
        IReadOnlyList<SettleableDocument> bills,
        CancellationToken ct = default)
    {
        // Pool balance is checked before either side's documents, so an unbalanced offset is
        // refused without looking up any line.
        string? refusal = OffsetPool.Refuse(offset);
        if (refusal is not null)
        {
            return new SettlementOutcome<Offset>(Saved: null, Refusal: refusal);
        }

        // Funding draws on invoices and the applied side on bills; swapping these lists would test
        // lines against documents of the wrong kind.
        refusal = Admissible(offset.Funding, invoices);
        if (refusal is not null)
        {
            return new SettlementOutcome<Offset>(Saved: null, Refusal: refusal);
        }

        refusal = Admissible(offset.Applied, bills);
        if (refusal is not null)
        {
            return new SettlementOutcome<Offset>(Saved: null, Refusal: refusal);
        }

        return new SettlementOutcome<Offset>(
            Saved: await store.SaveOffsetAsync(offset, ct).ConfigureAwait(false),
            Refusal: null);
    }

    public Task ReverseAsync(
        SettlementKind kind, string id, CancellationToken ct = default)
        => store.ReverseAsync(kind, id, ct);

    /// <summary>
    /// The receipts worth showing, matching either how they are referred to or which
    /// organization paid them. Newest first.
    /// </summary>
    public async Task<IReadOnlyList<Receipt>> ReceiptRosterAsync(
        string query, CancellationToken ct = default)
    {
        IReadOnlyList<Receipt> all = await store.ReceiptsAsync(ct).ConfigureAwait(false);
        return
        [
            .. all.Where(r => Matches(query, r.Id, r.OrganizationId))
                .OrderByDescending(r => r.At).ThenByDescending(r => r.Id),
        ];
    }

    public async Task<IReadOnlyList<Payment>> PaymentRosterAsync(
        string query, CancellationToken ct = default)
    {
        IReadOnlyList<Payment> all = await store.PaymentsAsync(ct).ConfigureAwait(false);
        return
        [
            .. all.Where(p => Matches(query, p.Id, p.OrganizationId))
                .OrderByDescending(p => p.At).ThenByDescending(p => p.Id),
        ];
    }

    /// <summary>
    /// The organizations that can be netted both ways at once, each with what is open of
    /// each kind. The store lists the pairs; the organizations carry the names the
    /// disclosure prints.
    /// </summary>
    public async Task<IReadOnlyList<OffsettablePair>> OffsettableRosterAsync(
        string query, CancellationToken ct = default)
    {
        IReadOnlyList<Organization> orgs = await book.OrganizationsAsync(ct).ConfigureAwait(false);
        // Grouping first keeps ToDictionary from throwing when the book lists an organization id
        // twice; the first name wins.
        Dictionary<string, string> names = orgs.GroupBy(o => o.Id)
            .ToDictionary(g => g.Key, g => g.First().Name);

        List<OffsettablePair> pairs = [];
        foreach (string id in await store.OffsettableOrganizationsAsync(ct)
                                         .ConfigureAwait(false))
        {
            // An organization the book does not list falls back to its id as its name, so it can
            // still be matched and shown.
            string name = names.GetValueOrDefault(id, id);
            // Filtering happens before the two store calls, so rejected organizations cost no
            // document lookups.
            if (!Matches(query, id, name))
            {
                continue;
            }
            IReadOnlyList<SettleableDocument> invoices = await store
                .OpenInvoicesAsync(id, ct).ConfigureAwait(false);
            IReadOnlyList<SettleableDocument> bills = await store
                .OpenApprovedBillsAsync(id, ct).ConfigureAwait(false);
            // The totals are sums of Remaining over open documents; an organization with none of
            // one kind shows 0 for it.
            pairs.Add(new OffsettablePair(
                id, name,
                invoices.Sum(d => d.Remaining),
                bills.Sum(d => d.Remaining)));
        }

        return pairs;
    }

    /// <summary>
    /// An empty query matches everything; otherwise a case-insensitive substring of any field is
    /// enough.
    /// </summary>
    private static bool Matches(string query, params string[] fields)
        => query.Length == 0
           || fields.Any(f => f.Contains(query, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The shared refusal for both kinds of money in: the ceiling, and a settled document. An
    /// allocation carrying no line names no account — settling against a document's total would
    /// charge nothing to a bank and invent a destination for the money.
    /// </summary>
    private static string? Refuse(
        decimal ceiling,
        IReadOnlyList<Allocation> allocations,
        IReadOnlyList<SettleableDocument> documents,
        string what)
    {
        // Summing everything before the line check means an over-allocation is reported even when
        // some allocations also lack a line.
        decimal allocated = allocations.Sum(a => a.Amount);
        if (allocated > ceiling)
        {
            return $"{allocated:N2} is allocated but only {ceiling:N2} arrived.";
        }

        // Only the first allocation without a line is named in the reason, even if there are
        // several.
        if (allocations.FirstOrDefault(a => a.LineId is null) is { } unnamed)
        {
            return $"{what} allocates to a line, never to a document total — "
                + $"pick the line of {unnamed.DocumentId} it pays.";
        }

        // Any allocation reaching this point carries a line, so the document-total branch in
        // Admissible finds nothing to sum for receipts and payments.
        return Admissible(allocations, documents);
    }

    /// <summary>
    /// An allocation settles a document that exists, at no more than its outstanding, in a
    /// line that belongs to it. A line already fully settled is not sellable again.
    /// </summary>
    private static string? Admissible(
        IReadOnlyList<Allocation> allocations, IReadOnlyList<SettleableDocument> documents)
    {
        // Allocations are grouped per document so that several parts against one document are
        // judged together, not one by one.
        foreach (IGrouping<string, Allocation> group in allocations.GroupBy(a => a.DocumentId))
        {
            // A document missing from the supplied list is refused outright; the list passed in
            // decides what counts as open.
            SettleableDocument? document = documents.FirstOrDefault(d => d.Id == group.Key);
            if (document is null)
            {
                return $"{group.Key} is not open for settlement.";
            }

            // Reached only for offset lines here; lines without a line id are capped by the
            // document's remaining total, not by any line.
            decimal onTotal = group.Where(a => a.LineId is null).Sum(a => a.Amount);
            if (onTotal > 0 && onTotal > document.Remaining)
            {
                return $"{group.Key} owes {document.Remaining:N2}; "
                    + $"{onTotal:N2} is more than that.";
            }

            // Parts aimed at the same line are summed first, so 60.00 and 50.00 against a line
            // owing 100.00 are refused together.
            foreach (IGrouping<string, Allocation> byLine
                in group.Where(a => a.LineId is not null).GroupBy(a => a.LineId!))
            {
                DocumentLine? line = document.Lines.FirstOrDefault(l => l.Id == byLine.Key);
                if (line is null)
                {
                    return $"{group.Key} has no line {byLine.Key}.";
                }

                // Existing allocations on the document go in too, so what earlier settlements took
                // from the line is counted against this one.
                string? refusal = Outstanding.Refuse(
                    line, byLine.Sum(a => a.Amount), document.Allocations);
                if (refusal is not null)
                {
                    return refusal;
                }
            }
        }

        return null;
    }
}
