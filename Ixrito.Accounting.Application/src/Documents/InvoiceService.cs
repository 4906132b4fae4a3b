using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Settlement;

namespace Ixrito.Accounting.Application.Documents;

/// <summary>What the Invoices console does: raise one, keep it as a draft, find what is overdue, record that it
/// was paid, take it back.</summary>
/// <param name="delivery">How an invoice leaves by email; <see cref="NoInvoiceDelivery"/> when none is wired, so
/// the book is still testable on its own.</param>
public sealed class InvoiceService(IBook book, IInvoiceDelivery? delivery = null, TimeProvider? clock = null)
{
    /// <summary>How a sent invoice leaves the office by email; <see cref="NoInvoiceDelivery"/> when none is wired.</summary>
    public IInvoiceDelivery Delivery => _delivery;

    /// <summary>The roster, the buttons named what they show, and searching matches the customer as well as the number.</summary>
    public async Task<IReadOnlyList<InvoiceSummary>> RosterAsync(InvoiceFilter filter, string query, DateOnly today, CancellationToken ct = default)
    {
        // The overdue filter is judged against the caller's date, not the clock, so a roster for a
        // given day is repeatable; an unknown filter shows everything.
        var all = await book.InvoicesAsync(ct).ConfigureAwait(false);
        IEnumerable<InvoiceSummary> shown = all.Where(i => filter switch
        {
            InvoiceFilter.Draft => i.Status == InvoiceStatus.Draft,
            InvoiceFilter.Sent => i.Status == InvoiceStatus.Sent,
            InvoiceFilter.Overdue => i.IsOverdue(today),
            InvoiceFilter.Paid => i.Status == InvoiceStatus.Paid,
            _ => true,
        });
        // An empty query matches all; a null query throws here, so callers pass "" for no search.
        if (query.Length > 0)
        {
            shown = shown.Where(i => i.Number.Contains(query, StringComparison.OrdinalIgnoreCase)
                                  || i.CustomerLabel.Contains(query, StringComparison.OrdinalIgnoreCase));
        }
        // Materialized once so the filters run over the fetched list a single time rather than on
        // each enumeration.
        return [.. shown];
    }

    /// <summary>What is still owed, and what of that is past its due date — the strip's two figures.</summary>
    public Task<InvoiceTotals> TotalsAsync(CancellationToken ct = default) => book.InvoiceTotalsAsync(ct);

    /// <summary>Open one for reading and for the print.</summary>
    public Task<InvoiceDetail> OpenAsync(string number, CancellationToken ct = default) => book.InvoiceAsync(number, ct);

    /// <summary>Record that the customer paid.</summary>
    public Task<InvoiceDetail> RecordPaymentAsync(string number, decimal amount, CancellationToken ct = default) =>
        book.RecordInvoicePaymentAsync(number, amount, ct);

    /// <summary>Take the invoice back, with the reason it could not be taken back.</summary>
    public async Task<InvoiceVoidResult> VoidAsync(string number, CancellationToken ct = default)
    {
        // A missing number surfaces from the book rather than being turned into a refusal as the
        // edit path does.
        var detail = await book.InvoiceAsync(number, ct).ConfigureAwait(false);
        var (allowed, why) = VoidState(detail.Summary);
        if (!allowed)
        {
            // Refusals carry the number so a message read out of context still says which invoice
            // it was.
            return new InvoiceVoidResult(detail, $"{number}: {why}");
        }
        var voided = await book.VoidInvoiceAsync(number, ct).ConfigureAwait(false);
        // The reversal is dated today from the injected clock, not the invoice's issue date, so a
        // fixed clock gives a fixed posting date in tests.
        await _posting.ReverseInvoiceAsync(number, DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime), ct).ConfigureAwait(false);
        return new InvoiceVoidResult(voided, null);
    }

    /// <summary>
    /// Take a draft away.  Returns why it could not be taken away when it cannot: only a draft goes, a sent
    /// invoice is kept and taken back instead, and a paid one by credit note.
    /// </summary>
    public async Task<string?> DeleteAsync(string number, CancellationToken ct = default)
    {
        var detail = await book.InvoiceAsync(number, ct).ConfigureAwait(false);
        var (allowed, why) = DeleteState(detail.Summary);
        if (!allowed)
        {
            // The refusal text is returned, not thrown, so the console can show it directly; null
            // means the draft is gone.
            return why;
        }
        await book.DeleteInvoiceAsync(number, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Keep the invoice as a draft — numbered, counted in the totals, and holding no tax until it is sent, and
    /// so free to change.  Returns why it was refused.
    /// </summary>
    public async Task<InvoiceCreateOutcome> CreateDraftAsync(
        string customerId, DateOnly issued, IReadOnlyList<DocumentLine> lines, DateOnly? due = null, CancellationToken ct = default)
    {
        // An empty number asks the book to assign one on create; the same helper is reused for
        // edits with the existing number.
        var (invoice, numbered, why) = await DraftAsync("", customerId, issued, lines, due, ct).ConfigureAwait(false);
        return why is not null ? InvoiceCreateOutcome.Refused(why) : InvoiceCreateOutcome.Of(await book.CreateInvoiceAsync(invoice!, numbered!, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Replace what is on a draft: the same number, the customer, the lines — and how it is judged, which can
    /// now hold against figures that would not have held before.  A sent invoice is refused.
    /// </summary>
    public async Task<InvoiceCreateOutcome> UpdateDraftAsync(
        string number, string customerId, DateOnly issued, IReadOnlyList<DocumentLine> lines, DateOnly? due = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(number);
        InvoiceDetail current;
        // Only a missing invoice becomes a refusal here; any other failure from the book still
        // throws.
        try { current = await book.InvoiceAsync(number, ct).ConfigureAwait(false); }
        catch (KeyNotFoundException) { return InvoiceCreateOutcome.Refused($"No invoice {number}."); }
        var (allowed, why) = EditState(current.Summary);
        if (!allowed)
        {
            return InvoiceCreateOutcome.Refused(why);
        }
        var (draft, numbered, refusal) = await DraftAsync(number, customerId, issued, lines, due, ct).ConfigureAwait(false);
        if (refusal is not null)
        {
            return InvoiceCreateOutcome.Refused(refusal);
        }
        // The record re-checks under its lock, so an invoice that was sent between the check and the write is
        // refused rather than rewritten: only a draft is editable.
        var saved = await book.UpdateDraftInvoiceAsync(draft!, numbered!, ct).ConfigureAwait(false);
        // A null from the book means the status changed under its lock; the message is worded as
        // for a sent invoice, since that is what edit refuses for every non-draft.
        return saved is not null
            ? InvoiceCreateOutcome.Of(saved)
            : InvoiceCreateOutcome.Refused($"{number} is no longer a draft. {EditState(current.Summary with { Status = InvoiceStatus.Sent }).Refusal}");
    }

    private async Task<(InvoiceSummary? Invoice, IReadOnlyList<DocumentLine>? Numbered, string? Refusal)> DraftAsync(
        string number, string customerId, DateOnly issued, IReadOnlyList<DocumentLine> lines, DateOnly? due, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(customerId);
        ArgumentNullException.ThrowIfNull(lines);
        // Line shape is checked first, before any book lookup, so a malformed draft costs no
        // reads.
        var shape = DocumentLines.Refusal(lines);
        if (shape is not null)
        {
            return (null, null, shape);
        }
        var (customer, role, whoFails) = await Party.RoleAsync(book, customerId, PartyRoleKind.Customer, ct).ConfigureAwait(false);
        if (whoFails is not null)
        {
            return (null, null, whoFails);
        }
        // Invoice lines are charged to income accounts; bills use the same helper with income off.
        var (charged, chargeFails) = await DocumentLines.WithChargeCodesAsync(book, lines, income: true, ct).ConfigureAwait(false);
        if (chargeFails is not null)
        {
            return (null, null, chargeFails);
        }

        // A due date typed in wins; without one the customer's terms say it ("30 days").
        var falls = due ?? Party.DueFrom(role.Terms, issued);
        // Terms with no day count, for example "On receipt" if it parses to nothing, leave the due
        // date null and the draft is refused rather than guessed.
        if (falls is not { } date)
        {
            return (null, null, $"Give a due date: {customer.Name}'s customer terms, \"{role.Terms}\", do not say how many days.");
        }
        // A due date equal to the issue date is allowed; only an earlier one is refused.
        if (date < issued)
        {
            return (null, null, $"An invoice cannot fall due ({date:d MMM yyyy}) before it is issued ({issued:d MMM yyyy}).");
        }

        var numbered = DocumentLines.Numbered(charged);
        var total = numbered.Sum(l => l.Amount);
        // The total is passed twice, as amount and as outstanding: a new draft has nothing paid
        // against it, so both start at, say, 120.00 for lines of 100.00 and 20.00.
        return (new InvoiceSummary(number, customer.Id, issued, date, total, total, InvoiceStatus.Draft)
        { CustomerName = customer.Name }, numbered, null);
    }

    /// <summary>When an invoice falls due, from when it is issued and these terms.</summary>
    public static DateOnly? DueOn(string terms, DateOnly issued) => Party.DueFrom(terms, issued);

    /// <summary>Who can be invoiced: the active, enabled customers.</summary>
    public async Task<IReadOnlyList<Organization>> CustomerChoicesAsync(CancellationToken ct = default)
    {
        // Both the organization and its customer role must be active, and the role enabled; an
        // active organization with a disabled customer role is left out.
        var organizations = await book.OrganizationsAsync(ct).ConfigureAwait(false);
        return organizations
            .Where(o => o.Status == PartyStatus.Active && o.Roles.Any(r => r.Kind == PartyRoleKind.Customer && r.IsEnabled && r.Status == PartyStatus.Active))
            .OrderBy(o => o.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Send the invoice: work out whether a send is allowed (a paid or void invoice is refused without touching
    /// the mail), take the customer's address from the book, send it, put the outcome on the record — and if it
    /// was accepted, post it to where the account must grow.
    /// </summary>
    public async Task<InvoiceSendResult> SendAsync(string number, string? toAddress = null, CancellationToken ct = default)
    {
        var invoice = await book.InvoiceAsync(number, ct).ConfigureAwait(false);
        var (allowed, why) = SendState(invoice.Summary);
        if (!allowed)
        {
            return new InvoiceSendResult(invoice, DeliveryOutcome.Refused(why));
        }

        // Refused before it is sent, not after: once the mail has gone and been accepted, the invoice is out
        // there, and it must not remain for the sweep to post a second time.
        if (Ixrito.Accounting.Application.Ledger.DocumentPosting.Unpostable(invoice) is { } unpostable)
        {
            // Checked ahead of delivery because an accepted mail cannot be recalled; a sent
            // invoice that could not post would be left out of the ledger yet already with the
            // customer.
            return new InvoiceSendResult(invoice, DeliveryOutcome.Refused(unpostable));
        }

        // A typed address wins only when non-empty; an empty string falls back to the primary
        // contact just as null does.
        var to = toAddress is { Length: > 0 } typed ? typed : await PrimaryAddressAsync(invoice.Summary.Customer, ct).ConfigureAwait(false);
        var outcome = to is null
            ? DeliveryOutcome.Refused($"{number} has no address to send to: the customer has no primary contact with an email.")
            : await _delivery.SendAsync(invoice, to, ct).ConfigureAwait(false);

        // Every attempt is recorded, refused or accepted, with the time and address used; the book
        // decides whether the status moves to Sent.
        var recorded = await book.RecordInvoiceDeliveryAsync(
            number, new InvoiceDelivery(_clock.GetUtcNow(), to, outcome.Accepted, outcome.Detail), ct).ConfigureAwait(false);
        // Posting follows the recorded status, not the mail outcome, so it happens only when the
        // book has actually marked the invoice sent.
        if (recorded.Summary.Status == InvoiceStatus.Sent)
        {
            await _posting.PostInvoiceAsync(recorded, ct).ConfigureAwait(false);
        }
        return new InvoiceSendResult(recorded, outcome);
    }

    private readonly IBook book = book;
    private readonly IInvoiceDelivery _delivery = delivery ?? new NoInvoiceDelivery();
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly DocumentPosting _posting = new(book);
    /// <summary>Send several: an invoice that cannot be sent is refused again, and is named in the outcome.</summary>
    public async Task<InvoiceBulkSendResult> SendEachAsync(IReadOnlyCollection<string> numbers, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(numbers);
        var sent = new List<string>();
        var refused = new List<(string Number, string Reason)>();
        foreach (var number in numbers)
        {
            // Each number runs the full single send, checks included; one refusal does not stop
            // the rest, and a duplicate number is sent twice.
            var result = await SendAsync(number, ct: ct).ConfigureAwait(false);
            if (result.Outcome.Accepted) { sent.Add(number); }
            else { refused.Add((number, result.Outcome.Detail)); }
        }
        return new InvoiceBulkSendResult(sent, refused);
    }

    /// <summary>The email of a contact, not archived, that is the primary contact of this organization.</summary>
    private async Task<string?> PrimaryAddressAsync(string organizationId, CancellationToken ct)
    {
        var contacts = await book.ContactsAsync(ct).ConfigureAwait(false);
        // Contacts are checked in the book's order and the first primary link wins, so with two
        // primary contacts the earlier one is used. Each candidate costs a further read for its
        // links.
        foreach (var contact in contacts)
        {
            if (contact.IsArchived || contact.Email.Length == 0)
            {
                continue;
            }
            var full = await book.ContactAsync(contact.Id, ct).ConfigureAwait(false);
            if (full.Links.Any(l => l.IsPrimary && string.Equals(l.OrganizationId, organizationId, StringComparison.Ordinal)))
            {
                return contact.Email;
            }
        }
        return null;
    }

    /// <summary>Whether an invoice may be sent, and why not when it may not.</summary>
    public static (bool Enabled, string? Refusal) SendState(InvoiceSummary invoice) => invoice.Status switch
    {
        InvoiceStatus.Paid => (false, "A paid invoice is settled: there is nothing left to ask the customer for."),
        InvoiceStatus.Void => (false, "A void invoice is kept for the record and is not sent."),
        _ => (true, null),
    };

    /// <summary>Whether a payment can be recorded, and why not when it cannot.</summary>
    public static (bool Enabled, string? Refusal) RecordPaymentState(InvoiceSummary? invoice) =>
        invoice switch
        {
            null => (true, null),
            { Status: InvoiceStatus.Void } => (false, "A void invoice takes no payment."),
            _ when invoice.Outstanding <= 0 => (false, "Nothing outstanding."),
            _ => (true, null),
        };

    /// <summary>Whether an invoice may be taken back, and why not when it may not.</summary>
    public static (bool Enabled, string? Refusal) VoidState(InvoiceSummary invoice) => invoice.Status switch
    {
        InvoiceStatus.Draft => (false, "A draft is deleted instead."),
        InvoiceStatus.Paid => (false, "A paid invoice is reversed by credit note."),
        InvoiceStatus.Void => (false, "This invoice is already void."),
        _ => (true, null),
    };

    /// <summary>Whether an invoice may be taken away, and why not when it may not.</summary>
    public static (bool Enabled, string? Refusal) DeleteState(InvoiceSummary invoice) => invoice.Status switch
    {
        InvoiceStatus.Draft => (true, null),
        InvoiceStatus.Sent => (false, "Only a draft can be deleted; void it instead."),
        InvoiceStatus.Paid => (false, "A paid invoice is reversed by credit note."),
        _ => (false, "A void invoice is kept for the record."),
    };

    /// <summary>Only a draft is edited in place — a sent one is corrected by credit note.</summary>
    public static (bool Enabled, string? Refusal) EditState(InvoiceSummary invoice) => invoice.Status == InvoiceStatus.Draft
        ? (true, null)
        : (false, "A sent invoice is corrected by credit note, not by editing.");
}
