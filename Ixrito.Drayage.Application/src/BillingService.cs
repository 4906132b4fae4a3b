using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Drayage.Application;

/// <summary>Raises the customer invoice off the job's standing charges.</summary>
public sealed class BillingService
{
    private IChargeStore _charges;
    private IInvoiceRaiser _raiser;
    private IQuoteStore _quotes;
    private IBookingStore _bookings;
    private IChargeCodeDirectory _codes;
    private IOrderStore _orders;
    private IOrganizationDirectory _organizations;
    private readonly System.TimeProvider _clock;

    /// <summary>The charges, the raiser, and the directories that name what is picked.</summary>
    public BillingService(IChargeStore charges, IInvoiceRaiser raiser, IQuoteStore quotes = default(IQuoteStore), IBookingStore bookings = default(IBookingStore), IChargeCodeDirectory codes = default(IChargeCodeDirectory), System.TimeProvider clock = default(System.TimeProvider), IOrderStore orders = default(IOrderStore), IOrganizationDirectory organizations = default(IOrganizationDirectory))
    {
        this._charges = charges;
        this._raiser = raiser;
        this._quotes = quotes;
        this._bookings = bookings;
        this._codes = codes;
        this._orders = orders;
        this._organizations = organizations;
        // With no clock supplied, the system clock is used.
        _clock = clock ?? System.TimeProvider.System;
    }

    public const string NothingPicked = "Pick the pending charges to bill.";

    public const string NotPending = "An invoiced line is Accounting's now; only pending lines can be billed.";

    public const string NotIncome = "An expense is what you pay, not what the customer pays. Untick it: only income lines go on an invoice.";

    public const string TwoCustomers = "These lines belong to more than one customer. An invoice goes to one customer.";

    public const string NoCustomer = "A picked line's record has no customer to invoice.";

    /// <summary>Says that a draft was raised but its lines could not be marked invoiced.</summary>
    /// <remarks>
    /// <para>Accounting's <see cref="IInvoiceRaiser.RaiseAsync"/> has already written the draft by
    /// the time this is needed, so the message names it and tells the user to delete it before
    /// billing the lines again, rather than inviting a retry that would write a second draft.</para>
    /// </remarks>
    public static string MarkFailed(string invoiceId) => "Accounting raised " + invoiceId + " as a draft, but the lines could not be marked invoiced; they are still pending. Delete the draft in Accounting before billing them again.";

    /// <summary>Every charge that could still be invoiced, across every owner.</summary>
    /// <remarks>
    /// <para>
    /// Resolving each owner's customer is what lets a single job carry a toll for one customer and a
    /// fee for another and still raise the right invoice for each - billing is where the owner's
    /// charges meet a customer, and the owner is the only place that knows who it is for.
    /// </para>
    /// <para>
    /// The directories are optional. Where one is absent - or an owner's record cannot be found - the
    /// customer id is left empty, which <see cref="RaiseAsync(IReadOnlyCollection{string}, System.Threading.CancellationToken)"/>
    /// refuses rather than choosing a charge's customer for it.
    /// </para>
    /// </remarks>
    public async System.Threading.Tasks.Task<IReadOnlyList<BillingRow>> ListAsync(System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        List<Charge> all = new List<Charge>();
        // Every owner kind is read, so the list spans quotes, bookings and orders alike.
        foreach (ChargeOwnerKind kind in Enum.GetValues<ChargeOwnerKind>())
        {
            all.AddRange(await _charges.ListAsync(kind, ct).ConfigureAwait(false));
        }

        IReadOnlyList<Quote> quoteList = _quotes == null
            ? Array.Empty<Quote>()
            : await _quotes.ListAsync(ct).ConfigureAwait(false);
        IReadOnlyList<Booking> bookingList = _bookings == null
            ? Array.Empty<Booking>()
            : await _bookings.ListAsync(ct).ConfigureAwait(false);
        IReadOnlyList<Order> orderList = _orders is null ? Array.Empty<Order>() : await _orders.ListAsync(ct).ConfigureAwait(false);
        Dictionary<string, string> bookingRefs = bookingList.ToDictionary(b => b.Ref, b => b.CustomerRef, StringComparer.Ordinal);
        // ToDictionary throws if two owners of the same kind share a Ref. An order takes its
        // customer ref from its booking, and that ref is null when the booking is not listed.
        Dictionary<(ChargeOwnerKind Kind, string Ref), (string CustomerId, string CustomerRef)> owners = quoteList
            .Select(q => (Kind: ChargeOwnerKind.Quote, Ref: q.Ref, q.CustomerOrganizationId, q.CustomerRef))
            .Concat(bookingList.Select(b => (Kind: ChargeOwnerKind.Booking, Ref: b.Ref, b.CustomerOrganizationId, b.CustomerRef)))
            .Concat(orderList.Select(o => (Kind: ChargeOwnerKind.Order, Ref: o.Ref, o.CustomerOrganizationId, CustomerRef: bookingRefs.GetValueOrDefault(o.BookingRef))))
            .ToDictionary(o => (o.Kind, o.Ref), o => (o.CustomerOrganizationId, o.CustomerRef));
        Dictionary<string, string> codeNames = new Dictionary<string, string>(StringComparer.Ordinal);
        Dictionary<string, string> codeTitles = new Dictionary<string, string>(StringComparer.Ordinal);
        Dictionary<string, string> customerNames = new Dictionary<string, string>(StringComparer.Ordinal);
        if (_organizations != null)
        {
            try
            {
                // Empty and missing customer ids are dropped before the lookup, and each id is
                // asked for only once.
                List<string> customerIds = owners.Values.Select(o => o.CustomerId).Where(id => id != null && id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
                IReadOnlyList<OrganizationSummary> customers = await _organizations.ByIdsAsync(customerIds, ct).ConfigureAwait(false);
                foreach (OrganizationSummary customer in customers)
                {
                    // The trading name is shown when there is one, and the legal name otherwise.
                    customerNames[customer.Id] = customer.TradingName ?? customer.Name;
                }
            }
            catch (AccountingNotComposedException)
            {

                // Billing can still list charges without names; the customer directory is optional here.
            }
        }

        if (_codes != null)
        {
            try
            {
                // Charges without a code are left out of the lookup. Their rows get empty code
                // names.
                List<string> codeIds = all.Select(c => c.ChargeCodeId).Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
                IReadOnlyList<ChargeCodeSummary> found = await _codes.ByIdsAsync(codeIds, ct).ConfigureAwait(false);
                foreach (ChargeCodeSummary code in found)
                {
                    codeNames[code.Id] = code.Code;
                    codeTitles[code.Id] = code.Name;
                }
            }
            catch (AccountingNotComposedException)
            {

                // The list renders without the code names; the link itself is on the row regardless.
            }
        }

        List<BillingRow> rows = new List<BillingRow>();
        // Rows are grouped by owner kind, then owner ref, then line number, so one job's charges
        // sit together in line order.
        rows.AddRange(all.OrderBy(c => c.OwnerKind).ThenBy(c => c.OwnerRef, StringComparer.Ordinal).ThenBy(c => c.Line).Select(c =>
        {
            (string customerId, string customerRef) = owners.GetValueOrDefault((c.OwnerKind, c.OwnerRef), ("", ""));
            // Null customer ids and refs are turned into empty strings, so later checks can rely
            // on Length without a null check.
            return new BillingRow(c, customerId ?? "", customerRef ?? "", codeNames.GetValueOrDefault(c.ChargeCodeId, ""), customerNames.GetValueOrDefault(customerId ?? "", ""), codeTitles.GetValueOrDefault(c.ChargeCodeId, ""));
        }));
        return rows.AsReadOnly();
    }

    /// <summary>
    /// Says, without doing anything, why a picked set of lines cannot be billed together - or
    /// that it can.
    /// </summary>
    /// <remarks>
    /// <para>The order is the order the page should show its faults, and pending comes first.
    /// An invoiced line is not wrong, it is someone else's next: Accounting takes it over.</para>
    /// <para>An expense is refused before "two customers", because a supplier is not a
    /// customer and "these lines belong to more than one customer" is the wrong thing to say
    /// about a supplier's cost.</para>
    /// </remarks>
    public static string Refusal(IReadOnlyList<BillingRow> picked)
    {
        ArgumentNullException.ThrowIfNull(picked, "picked");
        if (picked.Count == 0)
        {
            return NothingPicked;
        }

        // Only a State at its enum default counts as pending. Any other value, Invoiced included,
        // is refused.
        if (picked.Any(r => r.Charge.State != default))
        {
            return NotPending;
        }

        // Only a Direction at its enum default is billed as income. Any other value is refused as
        // an expense.
        if (picked.Any(r => r.Charge.Direction != default))
        {
            return NotIncome;
        }

        if (picked.Any(r => r.CustomerOrganizationId.Length == 0))
        {
            return NoCustomer;
        }

        // An empty pick was refused above, so this distinct count is exactly one whenever the set
        // passes.
        if (picked.Select(r => r.CustomerOrganizationId).Distinct(StringComparer.Ordinal).Count() <= 1)
        {
            return null;
        }

        return TwoCustomers;
    }

    /// <summary>
    /// Raises one invoice for the named charges and marks each one billed.
    /// </summary>
    /// <remarks>
    /// <para>Only pending income charges for a single customer go on the invoice. Marking the charge
    /// is the link back: after this, each invoiced charge points at the invoice that carries it.</para>
    /// </remarks>
    public async System.Threading.Tasks.Task<BillingOutcome> RaiseAsync(IReadOnlyCollection<string> chargeIds, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
    {
        ArgumentNullException.ThrowIfNull(chargeIds, "chargeIds");
        HashSet<string> wanted = chargeIds.ToHashSet(StringComparer.Ordinal);
        // The list is read again rather than taken from the caller, so state, direction and
        // customer are checked against what is stored now.
        IReadOnlyList<BillingRow> rows = await ListAsync(ct).ConfigureAwait(false);
        List<BillingRow> picked = rows.Where(r => wanted.Contains(r.Charge.Id)).ToList();
        // Duplicate ids have already collapsed in the set, so a shortfall here means some id
        // matched no current charge. An empty pick skips this check and is refused by Refusal as
        // NothingPicked.
        if (picked.Count != wanted.Count && wanted.Count > 0)
        {
            return BillingOutcome.Refused("A picked line no longer exists. Re-read the list and pick again.");
        }

        string refusal = Refusal(picked);
        if (refusal != null)
        {
            return BillingOutcome.Refused(refusal);
        }

        // Quantity and rate go to Accounting only when both are positive and their product equals
        // the stored amount exactly. Otherwise the line is sent as 1 × amount, so the invoice
        // total always matches the charge. For example, 3 × 40 with amount 120 goes as 3 at 40,
        // but 3 × 40 with amount 125 goes as 1 at 125.
        List<InvoiceLineRequest> lines = picked.Select(r => new InvoiceLineRequest(r.Charge.ChargeCodeId, Describe(r), r.Charge.Qty > 0m && r.Charge.Rate > 0m && r.Charge.Qty * r.Charge.Rate == r.Charge.Amount ? r.Charge.Qty : 1m, r.Charge.Qty > 0m && r.Charge.Rate > 0m && r.Charge.Qty * r.Charge.Rate == r.Charge.Amount ? r.Charge.Rate : r.Charge.Amount)).ToList();
        // The issue date is the clock's local calendar day, not the UTC day.
        DateOnly issues = DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

        // Refusal has already ensured that every picked line shares one non-empty customer, so the
        // first line's customer stands for all of them.
        InvoiceRaised raised = await _raiser.RaiseAsync(picked[0].CustomerOrganizationId, issues, lines, ct).ConfigureAwait(false);
        if (!raised.Raised)
        {
            return BillingOutcome.Refused(raised.Refusal ?? "Accounting did not raise the invoice.");
        }

        // The draft already exists in Accounting from here on, so a failure must not look like a
        // plain refusal that invites a retry.
        try
        {
            foreach (BillingRow row in picked)
            {
                await _charges.SaveAsync(row.Charge with
                {
                    State = ChargeState.Invoiced,
                    InvoiceId = raised.InvoiceId
                }, ct).ConfigureAwait(false);
            }
        }
        catch (Exception problem) when (problem is not OperationCanceledException)
        {
            // A count of zero and an amount of zero tell the caller that no line was recorded as
            // billed, while the invoice id still names the draft.
            return new BillingOutcome(raised.InvoiceId, 0, 0m, Array.Empty<string>(), MarkFailed(raised.InvoiceId));
        }

        string invoiceId = raised.InvoiceId;
        int count = picked.Count;
        decimal amount = Charge.Net(picked.Select(r => r.Charge));
        List<string> vendors = new List<string>();
        // Each distinct From value appears once, in the order it was first picked.
        vendors.AddRange(picked.Select(r => r.From).Distinct(StringComparer.Ordinal));
        return new BillingOutcome(invoiceId, count, amount, vendors.AsReadOnly(), null);
    }

    private static string Describe(BillingRow r)
    {
        // The charge's own wording wins; without it the charge code stands in, and
        // without a code the line reads as a plain charge.
        string what = r.Charge.Description.Length > 0 ? r.Charge.Description : (r.Code.Length > 0 ? r.Code : "Charge");

        // Where the customer's reference is known, it follows the name after the dash.
        if (r.CustomerRef.Length <= 0)
        {
            return what + " — " + r.From;
        }

        return $"{what} — {r.From} ({r.CustomerRef})";
    }
}
