/*
 * Records and edits customer quotes on top of several injected stores. SaveAsync checks and stamps
 * the quote row. TransitionAsync is the only method here that changes a stored status. Separate
 * methods replace a quote's container lines and committed charge lines wholesale. ListAsync reads
 * every quote, customer, lane, quote-owned charge and container line once and joins them in memory
 * into display rows. Refusals come back as text, either a message string or a QuoteSaved with a
 * null quote, rather than as exceptions, except for null or blank arguments. The lane, charge-code
 * and contact stores may be absent; without them the pickers return empty lists and any non-empty
 * lane code is refused.
 */
using System.Globalization;
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

// Quotes (QT-1/QT-2): what is offered to a customer, recorded before anything is dispatched.
public sealed class QuoteService
{
    readonly IQuoteStore _quotes;
    readonly IOrganizationDirectory _organizations;
    readonly ILaneStore _lanes;
    readonly IQuoteContainerStore _containerLines;
    readonly IChargeStore _chargeLines;
    readonly IChargeCodeDirectory _chargeCodes;
    readonly IContactDirectory _partyContacts;
    /// <summary>
    /// Read through a TimeProvider so the "today" used for PastValid and every ChangedAt stamp can
    /// be pinned to a fixed instant.
    /// </summary>
    readonly global::System.TimeProvider _clock;

    // The save's refusal copy: every refusal is one plain, specific sentence, in text.
    public const string CustomerUnknown = "That customer is not in Accounting.";
    public const string LaneUnknown = "That lane is not in your list.";
    public const string PriceSheetHasNoContainers = "A price sheet holds no containers.";
    public const string ContainersNegative = "Containers expected is a whole number, zero or more.";
    public const string RefTaken = "Another quote already has that reference.";
    public const string ContainerLineInvalid = "Each container line needs a size and a quantity of one or more.";

    // The refusals of a status move that cannot take.
    public const string ConvertedByBooking = "A quote becomes Converted only by Create booking.";
    /// <summary>
    /// A composite format where {0} is the current status and {1} the requested one, filled with
    /// the invariant culture from the enum names, e.g. "A Draft quote cannot move to Accepted."
    /// </summary>
    public const string TransitionNotAllowed = "A {0} quote cannot move to {1}.";

    /// <summary>
    /// {0} is the quote's BookingRef, or the words "a booking" when that is null.
    /// </summary>
    public const string BookedCannotDelete = "Already booked as {0}. A booked quote cannot be deleted.";

    /// <summary>
    /// The quote, container, charge and organization stores are used without null checks. Each
    /// method that uses lanes, charge codes or contacts checks for null first. A null clock falls
    /// back to the system clock.
    /// </summary>
    public QuoteService(IQuoteStore quotes, IQuoteContainerStore containerLines, IChargeStore chargeLines,
        IOrganizationDirectory organizations, ILaneStore lanes = null, global::System.TimeProvider clock = null,
        IChargeCodeDirectory chargeCodes = null, IContactDirectory partyContacts = null)
    {
        _quotes = quotes;
        _containerLines = containerLines;
        _chargeLines = chargeLines;
        _organizations = organizations;
        _lanes = lanes;
        _chargeCodes = chargeCodes;
        _partyContacts = partyContacts;
        _clock = clock ?? global::System.TimeProvider.System;
    }

    // The moves permitted from each status. A Converted quote is moved by no status, so its set is empty.
    public static global::System.Collections.Generic.IReadOnlyDictionary<QuoteStatus, global::System.Collections.Generic.IReadOnlyList<QuoteStatus>> Transitions { get; } =
        new global::System.Collections.Generic.Dictionary<QuoteStatus, global::System.Collections.Generic.IReadOnlyList<QuoteStatus>>
        {
            // Draft only moves forward to Sent, while Sent, Accepted and Expired can each return
            // to Draft. TransitionAsync refuses Converted before it reads this table, so the
            // Accepted-to-Converted entry is never granted there.
            [QuoteStatus.Draft] = new[] { QuoteStatus.Sent },
            [QuoteStatus.Sent] = new[] { QuoteStatus.Accepted, QuoteStatus.Expired, QuoteStatus.Draft },
            [QuoteStatus.Accepted] = new[] { QuoteStatus.Converted, QuoteStatus.Draft },
            [QuoteStatus.Expired] = new[] { QuoteStatus.Draft },
            [QuoteStatus.Converted] = global::System.Array.Empty<QuoteStatus>()
        };

    /// <summary>
    /// The number of store reads stays fixed however many quotes there are. The charge and
    /// container matching then scans the full lists once per quote, so the work grows with quotes
    /// times lines.
    /// </summary>
    public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<QuoteRow>> ListAsync(global::System.Threading.CancellationToken ct = default)
    {
        var all = await _quotes.ListAsync(ct).ConfigureAwait(false);
        // Blank customer ids are dropped before the lookup, so such quotes get a null customer in
        // their row.
        var customerIds = all.Select(q => q.CustomerOrganizationId).Where(id => id.Length > 0).Distinct().ToList();
        // ToDictionary throws on a repeated Id, so the directory must return each organization at
        // most once.
        var customers = (await _organizations.ByIdsAsync(customerIds, ct).ConfigureAwait(false)).ToDictionary(o => o.Id, StringComparer.Ordinal);
        // With no lane store every row's lane is null. Lane codes must be unique, or ToDictionary
        // throws.
        var lanesByCode = (_lanes == null
                ? global::System.Array.Empty<Lane>()
                : await _lanes.ListAsync(ct).ConfigureAwait(false))
            .ToDictionary(l => l.Code, StringComparer.Ordinal);
        var charges = await _chargeLines.ListAsync(ChargeOwnerKind.Quote, ct).ConfigureAwait(false);
        var containers = await _containerLines.ListAsync(ct).ConfigureAwait(false);
        // This uses the local date, not UTC, so a quote stays in date until local midnight.
        var today = global::System.DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

        return all.Select(q =>
        {
            // Charges are matched by exact owner reference. Net is applied to all of a quote's
            // lines and to its pending lines separately, so the row carries both totals.
            var lines = charges.Where(c => c.OwnerRef == q.Ref).ToList();
            var pending = lines.Where(c => c.State == ChargeState.Pending).ToList();
            return new QuoteRow(
                q,
                customers.GetValueOrDefault(q.CustomerOrganizationId),
                q.LaneCode is { } code ? lanesByCode.GetValueOrDefault(code) : null,
                lines.Count,
                pending.Count,
                Charge.Net(lines),
                Charge.Net(pending),
                containers.Count(c => c.QuoteRef == q.Ref),
                PastValid: q.Status == QuoteStatus.Sent && q.ValidUntil is { } v && v < today);
        }).ToList();
    }

    // Refused when the customer is not in Accounting or the lane is not on file.
    public async global::System.Threading.Tasks.Task<QuoteSaved> SaveAsync(Quote quote, bool create, global::System.Threading.CancellationToken ct = default)
    {
        // The checks run in a fixed order and return the first failure. A quote with both an
        // unknown customer and a negative count reports only the customer.
        global::System.ArgumentNullException.ThrowIfNull(quote);

        // A blank customer passes unchecked. The trimmed id is used only for the lookup; the saved
        // record keeps CustomerOrganizationId exactly as given.
        var customer = quote.CustomerOrganizationId.Trim();
        if (customer.Length > 0 && await _organizations.ByIdAsync(customer, ct).ConfigureAwait(false) is null)
        {
            return new QuoteSaved(null, CustomerUnknown);
        }

        // The lane code is looked up as given, untrimmed. With no lane store any non-empty code is
        // refused, while an empty code is stored as null below.
        if (quote.LaneCode is { Length: > 0 } laneCode && (_lanes is null || await _lanes.GetAsync(laneCode, ct).ConfigureAwait(false) is null))
        {
            return new QuoteSaved(null, LaneUnknown);
        }

        if (quote.ContainersExpected < 0)
        {
            return new QuoteSaved(null, ContainersNegative);
        }

        // Zero containers is allowed for any kind; a price sheet may not expect more.
        if (quote.Kind == QuoteKind.PriceSheet && quote.ContainersExpected > 0)
        {
            return new QuoteSaved(null, PriceSheetHasNoContainers);
        }

        var reference = quote.Ref.Trim();
        var status = quote.Status;
        // A new quote always starts as Draft whatever status was passed in. It gets a generated
        // reference only when none was entered.
        if (create)
        {
            status = QuoteStatus.Draft;
            if (reference.Length == 0)
            {
                reference = await _quotes.NextReferenceAsync(ct).ConfigureAwait(false);
            }
        }
        else
        {
            // On an update the stored status overrides the incoming one. When no stored quote has
            // this reference, the incoming status is passed through unchanged.
            var current = await _quotes.GetAsync(reference, ct).ConfigureAwait(false);
            if (current is not null)
            {
                status = current.Status; // Status moves belong to TransitionAsync, not this save.
            }
        }

        // The with expression copies the record and changes only these members. ChangedAt is
        // stamped in UTC on every save that reaches the store.
        var intended = quote with
        {
            Ref = reference,
            CustomerRef = quote.CustomerRef.Trim(),
            LaneCode = quote.LaneCode is { Length: > 0 } lc ? lc : null,
            Status = status,
            ChangedAt = _clock.GetUtcNow()
        };
        // A duplicate reference is detected only by the store throwing QuoteRefTakenException,
        // which becomes RefTaken text. Any other exception propagates to the caller.
        try
        {
            await _quotes.SaveAsync(intended, create, ct).ConfigureAwait(false);
        }
        catch (QuoteRefTakenException)
        {
            // A reference another quote already holds is refused here, in text.
            return new QuoteSaved(null, RefTaken);
        }

        // The normalized record is returned so the caller sees the final reference, status and
        // stamp, not what it sent.
        return new QuoteSaved(intended, null);
    }

    // The customer picker (QT-1): every customer row in Accounting.
    public global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<OrganizationSummary>> CustomerChoicesAsync(global::System.Threading.CancellationToken ct = default) => _organizations.AllAsync(ct);

    // The lane/route picker (QT-2): every lane, re-read fresh on each call.
    public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<Lane>> LaneChoicesAsync(global::System.Threading.CancellationToken ct = default) =>
        _lanes == null ? global::System.Array.Empty<Lane>() : await _lanes.ListAsync(ct).ConfigureAwait(false);

    // The one named path for status moves. Converted is left to booking creation. Refuses, in text,
    // any target not permitted from where the quote now is.
    public async global::System.Threading.Tasks.Task<QuoteSaved> TransitionAsync(string reference, QuoteStatus target, global::System.Threading.CancellationToken ct = default)
    {
        // The order is missing quote, then a Converted target, then the table. A request for
        // Converted therefore gets ConvertedByBooking even from a status that could never reach
        // it.
        var current = await _quotes.GetAsync(reference, ct).ConfigureAwait(false);
        if (current is null)
        {
            return new QuoteSaved(null, "That quote is not in your list.");
        }

        if (target == QuoteStatus.Converted)
        {
            return new QuoteSaved(null, ConvertedByBooking);
        }

        // Transitions has an entry for all five statuses, so the indexer finds every defined
        // status. A same-status move such as Draft to Draft is refused, because no list contains
        // its own key.
        if (!Transitions[current.Status].Contains(target))
        {
            return new QuoteSaved(null, string.Format(CultureInfo.InvariantCulture, TransitionNotAllowed, current.Status, target));
        }

        // Only Status and ChangedAt change, and the record is written with create false as an
        // update.
        var moved = current with { Status = target, ChangedAt = _clock.GetUtcNow() };
        await _quotes.SaveAsync(moved, false, ct).ConfigureAwait(false);
        return new QuoteSaved(moved, null);
    }

    // Whether the quote may carry these container lines: a price sheet holds none, and each line
    // needs a size and a quantity of one or more.
    public static string ContainersRefusal(QuoteKind kind, global::System.Collections.Generic.IReadOnlyList<(string Size, int Quantity, string Condition)> lines)
    {
        // An empty list is accepted for any kind, so a price sheet's lines can be cleared.
        // Otherwise the kind is checked first, then each line: a size of "  " or a quantity of 0
        // yields ContainerLineInvalid. Condition is not checked. Null means acceptable.
        global::System.ArgumentNullException.ThrowIfNull(lines);
        if (lines.Count > 0 && kind == QuoteKind.PriceSheet)
        {
            return PriceSheetHasNoContainers;
        }

        return lines.Any(l => string.IsNullOrWhiteSpace(l.Size) || l.Quantity < 1) ? ContainerLineInvalid : null;
    }

    // The quote's container lines, in sequence order.
    public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<QuoteContainer>> ContainersAsync(string reference, global::System.Threading.CancellationToken ct = default)
    {
        // Reads every container line, keeps those with this exact reference and orders them by
        // Seq.
        var all = await _containerLines.ListAsync(ct).ConfigureAwait(false);
        return all.Where(c => c.QuoteRef == reference).OrderBy(c => c.Seq).ToList();
    }

    // Replaces the quote's container lines with the lines entered.
    public async global::System.Threading.Tasks.Task<string> SaveContainersAsync(string reference, global::System.Collections.Generic.IReadOnlyList<(string Size, int Quantity, string Condition)> lines, global::System.Threading.CancellationToken ct = default)
    {
        // Returns null on success, or one refusal sentence.
        global::System.ArgumentNullException.ThrowIfNull(lines);
        var quote = await _quotes.GetAsync(reference, ct).ConfigureAwait(false);
        if (quote is null)
        {
            return "That quote is not in your list.";
        }

        if (ContainersRefusal(quote.Kind, lines) is { } bad)
        {
            return bad;
        }

        // The existing lines are deleted before the entered lines are written one at a time. Seq
        // is renumbered from 1 in entry order, so three lines get 1, 2 and 3 whatever they had
        // before. Size and Condition are trimmed.
        await _containerLines.DeleteForQuoteAsync(reference, ct).ConfigureAwait(false);
        for (var i = 0; i < lines.Count; i++)
        {
            await _containerLines.SaveAsync(new QuoteContainer(reference, i + 1, lines[i].Size.Trim(), lines[i].Quantity, lines[i].Condition.Trim()), ct).ConfigureAwait(false);
        }

        return null;
    }

    // The quote's charges in line order, split into its two sets: the committed set and the
    // moved-from set.
    public async global::System.Threading.Tasks.Task<(global::System.Collections.Generic.IReadOnlyList<Charge> Committed, global::System.Collections.Generic.IReadOnlyList<Charge> MovedFrom)> ChargesAsync(string reference, global::System.Threading.CancellationToken ct = default)
    {
        // Two reads: the charges this quote owns, and the charges recorded as moved from it. Each
        // set is sorted by Line and wrapped read-only before it is returned.
        var committed = new List<Charge>();
        committed.AddRange((await _chargeLines.ForOwnerAsync(ChargeOwnerKind.Quote, reference, ct).ConfigureAwait(false)).OrderBy(c => c.Line));
        var movedFrom = new List<Charge>();
        movedFrom.AddRange((await _chargeLines.MovedFromAsync(reference, ct).ConfigureAwait(false)).OrderBy(c => c.Line));
        return (new global::System.Collections.ObjectModel.ReadOnlyCollection<Charge>(committed),
            new global::System.Collections.ObjectModel.ReadOnlyCollection<Charge>(movedFrom));
    }

    // The contact pickers read the chosen organization's affiliated, non-archived people.
    public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<PartyContact>> PartyContactsAsync(string organizationId, global::System.Threading.CancellationToken ct = default)
    {
        // With no contact store or a blank id, an empty list is returned without a read.
        if (_partyContacts is null || string.IsNullOrWhiteSpace(organizationId))
        {
            return global::System.Array.Empty<PartyContact>();
        }

        var directory = new List<PartyContact>();
        directory.AddRange((await _partyContacts.ForOrganizationAsync(organizationId, ct).ConfigureAwait(false))
            .Where(p => !p.Contact.IsArchived)
            .Select(p => new PartyContact(p.Contact.Id, p.Contact.Name,
                p.ActsFor.FirstOrDefault(a => a.OrganizationId == organizationId)?.Role ?? "",
                p.Contact.Phone, p.Contact.Email)));
        return new global::System.Collections.ObjectModel.ReadOnlyCollection<PartyContact>(directory);
    }

    // Entry choices: live codes plus the lines' current ones, so an archived code still displays.
    public async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IReadOnlyList<ChargeCodeSummary>> ChargeCodeChoicesAsync(global::System.Collections.Generic.IReadOnlyCollection<string> used, global::System.Threading.CancellationToken ct = default)
    {
        // Without a charge-code directory the picker is empty, even when lines already carry
        // codes.
        if (_chargeCodes is null)
        {
            return global::System.Array.Empty<ChargeCodeSummary>();
        }

        var live = await _chargeCodes.LiveAsync(ct).ConfigureAwait(false);
        var current = await _chargeCodes.ByIdsAsync(used, ct).ConfigureAwait(false);
        return ChargeCodeMerge.Of(live, current);
    }

    // Replaces the quote's committed charge set from the entry rows.
    public async global::System.Threading.Tasks.Task<string> SaveChargesAsync(string reference, global::System.Collections.Generic.IReadOnlyList<ChargeLineInput> lines, global::System.Threading.CancellationToken ct = default)
    {
        // The quote must exist first. Its container line ids are then collected and passed with
        // the entry rows to ChargeLines.SaveAsync, whose result string is returned as it is.
        if (await _quotes.GetAsync(reference, ct).ConfigureAwait(false) is null)
        {
            return "That quote is not in your list.";
        }

        var acceptanceIds = new List<string>();
        acceptanceIds.AddRange((await _containerLines.ListAsync(ct).ConfigureAwait(false)).Where(c => c.QuoteRef == reference).Select(c => c.Id));
        return await ChargeLines.SaveAsync(_chargeLines, ChargeOwnerKind.Quote, reference, lines, ct, new global::System.Collections.ObjectModel.ReadOnlyCollection<string>(acceptanceIds)).ConfigureAwait(false);
    }

    // The one named remove of a quote: its charge lines, its container lines and the quote row all
    // go. A booked quote is refused.
    public async global::System.Threading.Tasks.Task<string> DeleteAsync(string reference, global::System.Threading.CancellationToken ct = default)
    {
        // A null or blank reference throws rather than returning text. A missing quote is not
        // refused, so the three deletes still run for its reference.
        global::System.ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        var quote = await _quotes.GetAsync(reference, ct).ConfigureAwait(false);
        if (quote is not null && quote.Status == QuoteStatus.Converted)
        {
            return string.Format(CultureInfo.InvariantCulture, BookedCannotDelete, quote.BookingRef ?? "a booking");
        }

        // Charge lines go first, then container lines, then the quote row itself.
        await _chargeLines.DeleteForOwnerAsync(ChargeOwnerKind.Quote, reference, ct).ConfigureAwait(false);
        await _containerLines.DeleteForQuoteAsync(reference, ct).ConfigureAwait(false);
        await _quotes.DeleteAsync(reference, ct).ConfigureAwait(false);
        return null;
    }
}
