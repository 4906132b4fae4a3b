using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Settlement;

namespace Ixrito.Accounting.Application.Documents;

/// <summary>The Bills commands the office performs.</summary>
public sealed class BillService(IBook book, TimeProvider? clock = null)
{
    /// <summary>
    /// Record a bill a vendor sent us.  Its terms are never asked for: they live with the vendor, not with a
    /// bill.
    /// </summary>
    public async Task<BillCreateOutcome> CreateAsync(
        string vendorId, DateOnly due, IReadOnlyList<DocumentLine> lines, BillKind kind = BillKind.Invoice,
        bool hasDocument = false, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(vendorId);
        ArgumentNullException.ThrowIfNull(lines);
        // Shape is checked before the vendor is looked up, matching invoice drafting.
        if (DocumentLines.Refusal(lines) is { } shape)
        {
            return BillCreateOutcome.Refused(shape);
        }
        var (vendor, _, whoFails) = await Party.RoleAsync(book, vendorId, PartyRoleKind.Vendor, ct).ConfigureAwait(false);
        if (whoFails is not null)
        {
            return BillCreateOutcome.Refused(whoFails);
        }
        // Bill lines are charged to cost accounts, unlike invoice lines.
        var (charged, fails) = await DocumentLines.WithChargeCodesAsync(book, lines, income: false, ct).ConfigureAwait(false);
        if (fails is not null)
        {
            return BillCreateOutcome.Refused(fails);
        }
        var numbered = DocumentLines.Numbered(charged);
        // An empty number leaves numbering to the book. Every new bill starts at ToApprove,
        // whatever its kind.
        BillSummary unnumbered = new("", vendor.Id, due, numbered.Sum(l => l.Amount), BillStatus.ToApprove, kind, hasDocument)
        {
            VendorName = vendor.Name,
        };
        return BillCreateOutcome.Of(await book.CreateBillAsync(unnumbered, numbered, ct).ConfigureAwait(false));
    }

    private IBook book = book;

    private readonly TimeProvider? _clock = clock;

    /// <summary>The bills with this status, or all of them, matching the search on number or vendor.</summary>
    public async Task<IReadOnlyList<BillSummary>> RosterAsync(BillStatus? status, string query, CancellationToken ct = default)
    {
        var all = await book.BillsAsync(ct).ConfigureAwait(false);
        var scoped = status is { } only ? all.Where(b => b.Status == only) : all;
        if (query.Length > 0)
        {
            scoped = scoped.Where(b =>
                b.Number.Contains(query, StringComparison.OrdinalIgnoreCase)
                || b.VendorLabel.Contains(query, StringComparison.OrdinalIgnoreCase));
        }
        return [.. scoped];
    }

    /// <summary>
    /// Approve a bill: the act of someone having read it and decided to pay it.  Refused without the document
    /// attached — an approval of a bill nobody attached is the cheapest fraud there is.
    /// </summary>
    public async Task<string?> ApproveAsync(BillSummary bill, CancellationToken ct = default)
    {
        // Only ToApprove bills can be approved; approving twice is refused, so the bill is never
        // posted a second time.
        if (bill.Status != BillStatus.ToApprove)
        {
            return $"{bill.Number} is already {BillWords.Of(bill.Status).ToLowerInvariant()}.";
        }
        if (!bill.HasDocument)
        {
            return "Attach the bill document first — an approval says someone read it.";
        }
        // The lines are what say which accounts the expense runs through: they are fetched here, where the
        // approval is being judged.
        var fetched = await book.BillAsync(bill.Number, ct).ConfigureAwait(false);
        // The caller's summary is paired with freshly fetched lines, so approval and posting use
        // the book's lines while status and document flag come from what the caller passed in.
        var detail = new BillDetail(bill, fetched.Lines);
        var refused = Ixrito.Accounting.Application.Ledger.DocumentPosting.Unpostable(detail);
        if (refused is not null)
        {
            return refused;
        }
        // Posting is done before the approval is written; if posting throws, the bill stays ToApprove
        // and can be approved again.
        // The bill is not an obligation until it is approved: this is where the amounts it carries enter the
        // book.
        var today = DateOnly.FromDateTime((_clock ?? TimeProvider.System).GetUtcNow().UtcDateTime);
        await new Ixrito.Accounting.Application.Ledger.DocumentPosting(book).PostBillAsync(detail, today, ct).ConfigureAwait(false);
        await book.ApproveBillAsync(bill.Number, CancellationToken.None).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Pay what was ticked.  Nothing is paid that has not been approved — a payment is the last control between
    /// an obligation and the money.
    /// </summary>
    public async Task<PayRunOutcome> CommitPayRunAsync(IReadOnlyList<BillSummary> selected, CancellationToken ct = default)
    {
        // Unapproved bills are reported before the empty check, and every offender is named so the
        // whole selection can be fixed at once.
        var unapproved = selected.Where(b => b.Status == BillStatus.ToApprove).ToArray();
        if (unapproved.Length != 0)
        {
            return new PayRunOutcome(null, $"{unapproved.Length} of {selected.Count} are still to approve: {string.Join(", ", unapproved.Select(b => b.Number))}");
        }
        if (selected.Count == 0)
        {
            return new PayRunOutcome(null, "Nothing is ticked.");
        }
        return new PayRunOutcome(await book.CommitPayRunAsync(selected.Select(b => b.Number).ToList(), ct).ConfigureAwait(false), null);
    }
}
