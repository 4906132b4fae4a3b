/*
 * Keeps bookings in step with the quotes, container lines, charges, orders and organizations
 * around them. It validates and saves bookings, moves them between statuses, raises them from
 * accepted quotes, replaces their container grids, saves their charge lines, and deletes them when
 * nothing depends on them. Methods read what they need from the injected stores on each call and
 * keep no state between calls beyond those references and the clock. Stores the constructor lets
 * the host omit are null-checked where they are used: reads from them come back empty, and a lane
 * code is refused when there is no lane store. Business refusals come back as the message
 * constants below, with null or a filled result meaning success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Methods re-read the stores on every call instead of caching, so a change made through one call
/// is seen by the next.
/// </summary>
public sealed class BookingService
{
    private IBookingStore _bookings;
    private IBookingContainerStore _containerLines;
    private IChargeStore _charges;
    private IQuoteStore _quotes;
    private IQuoteContainerStore _quoteContainers;
    /// <summary>
    /// Resolves customers and steamship lines alike, since a booking names both by organization id.
    /// </summary>
    private IOrganizationDirectory _organizations;
    /// <summary>
    /// May be null; then list rows carry no lane and Unknown refuses any lane code.
    /// </summary>
    private ILaneStore _lanes;
    private IShippingLineStore _shippingLines;
    private IChargeCodeDirectory _chargeCodes;
    private IContactDirectory _partyContacts;
    /// <summary>
    /// May be null; then no order counts as open, so neither deletes nor container-line removals
    /// are blocked by orders.
    /// </summary>
    private IOrderStore _orders;
    /// <summary>
    /// May be null; then a saved grid registers no container numbers and order status is read
    /// without container records.
    /// </summary>
    private IContainerStore _containers;
    /// <summary>
    /// Stamps ChangedAt on saves, transitions and conversions; a fixed TimeProvider makes those
    /// stamps predictable.
    /// </summary>
    private readonly TimeProvider _clock;

    public const string NotFound = "That booking is not in your list.";
    public const string CustomerUnknown = "That customer is not in Accounting.";
    public const string LineUnknown = "That steamship line is not in Accounting.";
    public const string LaneUnknown = "That lane is not in your list.";
    public const string RefTaken = "Another booking already has that reference.";
    /// <summary>
    /// {0} is the booking's current status and {1} the requested one, both filled by
    /// TransitionAsync.
    /// </summary>
    public const string TransitionNotAllowed = "A {0} booking cannot move to {1}.";
    public const string InvoicedCannotDelete =
        "Its charges are invoiced. A booking with invoiced charges cannot be deleted.";
    public const string OrdersOpenCannotDelete =
        "Its orders are open. A booking with orders cannot be deleted.";
    /// <summary>
    /// {0} is the quote reference the booking was raised from.
    /// </summary>
    public const string FromQuoteCannotDelete =
        "Raised from {0}. Delete would strand its quote.";
    public const string QuoteNotFound = "That quote is not in your list.";
    public const string OnlyAccepted = "Only an accepted quote can be booked.";
    public const string PriceSheetNotBooked =
        "A price sheet is converted to a quote, never booked.";
    public const string ContainerSizeRequired = "Each container line needs a size.";

    public const string ContainerNumberShape =
        "A container number is four letters and seven digits (ISO 6346).";

    /// <summary>
    /// {0} is the quote's booking reference, or the words "a booking" when the quote holds none.
    /// </summary>
    public const string AlreadyBooked =
        "Already booked as {0}. A second booking would double the containers.";

    /// <summary>
    /// Only the first six stores are required; the rest default to null and are checked wherever
    /// they are used. A missing clock becomes the system clock.
    /// </summary>
    public BookingService(IBookingStore bookings,
        IBookingContainerStore containerLines,
        IChargeStore chargeLines,
        IQuoteStore quotes,
        IQuoteContainerStore quoteContainers,
        IOrganizationDirectory organizations, ILaneStore lanes = null, TimeProvider clock = null,
        IShippingLineStore shippingLines = null, IChargeCodeDirectory chargeCodes = null,
        IContactDirectory partyContacts = null, IOrderStore orderStore = null, IContainerStore containerStore = null)
    {
        _bookings = bookings;
        _containerLines = containerLines;
        _charges = chargeLines;
        _quotes = quotes;
        _quoteContainers = quoteContainers;
        _organizations = organizations;
        _lanes = lanes;
        _shippingLines = shippingLines;
        _chargeCodes = chargeCodes;
        _partyContacts = partyContacts;
        _orders = orderStore;
        _containers = containerStore;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Builds one summary row per booking. Each store is read once up front and joined in memory by
    /// reference, so the number of store calls stays the same however many bookings there are.
    /// </summary>
    public async Task<IReadOnlyList<BookingRow>> ListAsync(CancellationToken ct = default)
    {
        IReadOnlyList<Booking> all = await _bookings.ListAsync(ct).ConfigureAwait(false);
        // Empty ids are dropped, so a booking with no steamship line asks the directory for
        // nothing, and Distinct keeps one lookup per organization.
        var ids = all.SelectMany(b => new[] { b.CustomerOrganizationId, b.SteamshipLineOrganizationId })
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        IReadOnlyList<OrganizationSummary> orgList =
            await _organizations.ByIdsAsync(ids, ct).ConfigureAwait(false);
        Dictionary<string, OrganizationSummary> orgs =
            orgList.ToDictionary(o => o.Id, StringComparer.Ordinal);
        // Without a lane store the code map is empty and every row's lane is null.
        IReadOnlyList<Lane> lanes = _lanes is null
            ? (IReadOnlyList<Lane>)System.Array.Empty<Lane>()
            : await _lanes.ListAsync(ct).ConfigureAwait(false);
        Dictionary<string, Lane> byCode =
            lanes.ToDictionary(l => l.Code, StringComparer.Ordinal);
        IReadOnlyList<Charge> charges = await _charges.ListAsync(ChargeOwnerKind.Booking, ct).ConfigureAwait(false);
        IReadOnlyList<BookingContainer> containers = await _containerLines.ListAsync(ct).ConfigureAwait(false);
        IReadOnlyList<Order> openOrders = await OpenOrdersAsync(ct).ConfigureAwait(false);
        // Customer references used by more than one booking, compared exactly; empty ones are
        // skipped, so two bookings without a reference are not flagged. Refs A, A and B give the
        // set {A}.
        var sharedRefs = all
            .Where(b => b.CustomerRef.Length > 0)
            .GroupBy(b => b.CustomerRef, StringComparer.Ordinal)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet(StringComparer.Ordinal);
        return all.Select(b =>
        {
            // The charge counts on the row are all, pending, and everything not pending
            // (mine.Count - pending.Count), with net totals for all and for pending.
            List<Charge> mine = charges.Where(c => c.OwnerRef == b.Ref).ToList();
            List<Charge> pending = mine.Where(c => c.State == ChargeState.Pending).ToList();
            List<BookingContainer> lines = containers.Where(c => c.BookingRef == b.Ref).ToList();
            // An organization or lane the lookups lack yields null on the row rather than an
            // error.
            return new BookingRow(
                b,
                orgs.GetValueOrDefault(b.CustomerOrganizationId),
                orgs.GetValueOrDefault(b.SteamshipLineOrganizationId),
                b.LaneCode is { } lane ? byCode.GetValueOrDefault(lane) : null,
                lines.Count,
                lines.Count(l => l.Numbered),
                mine.Count,
                pending.Count,
                mine.Count - pending.Count,
                Charge.Net(mine),
                Charge.Net(pending),
                sharedRefs.Contains(b.CustomerRef),
                openOrders.Count(o => o.BookingRef == b.Ref));
        }).ToList();
    }

    /// <summary>
    /// Validates the links first, then either creates, drawing the next reference when the form
    /// left it blank, or updates an existing booking. It returns the saved booking or a refusal
    /// text, never both.
    /// </summary>
    public async Task<BookingSaved> SaveAsync(Booking booking, bool create, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(booking);
        if (await Unknown(booking, ct).ConfigureAwait(false) is { } refusal)
        {
            return new BookingSaved(null, refusal);
        }

        // Trimmed before the lookup, so " B7 " on an edit finds B7.
        var reference = booking.Ref.Trim();
        // A new booking starts Booked with no quote link; only the update branch below overwrites
        // these two.
        var status = BookingStatus.Booked;
        string fromQuote = null;
        if (create)
        {
            if (reference.Length is 0)
            {
                reference = await _bookings.NextReferenceAsync(ct).ConfigureAwait(false);
            }
        }
        else if (await _bookings.GetAsync(reference, ct).ConfigureAwait(false) is { } previous)
        {
            /// <summary>
            /// A partial post leaves status off the form: keeping here stops a
            /// save from quietly putting a booking back to the state it was
            /// raised in.
            /// </summary>
            status = previous.Status;
            // The quote link is likewise taken from storage, so a plain save cannot attach or
            // detach a quote.
            fromQuote = previous.FromQuoteRef;
        }
        else
        {
            return new BookingSaved(null, NotFound);
        }

        // An empty lane code is stored as null, the same case Unknown lets through.
        var saved = booking with
        {
            Ref = reference,
            CustomerRef = booking.CustomerRef.Trim(),
            LaneCode = booking.LaneCode is { Length: > 0 } ln ? ln : null,
            FromQuoteRef = fromQuote,
            Status = status,
            ChangedAt = _clock.GetUtcNow(),
        };
        // The store reports a reference clash by throwing, and that becomes the RefTaken message
        // instead of an exception.
        try
        {
            await _bookings.SaveAsync(saved, create, ct).ConfigureAwait(false);
        }
        catch (BookingRefTakenException)
        {
            return new BookingSaved(null, RefTaken);
        }

        return new BookingSaved(saved, null);
    }

    /// <summary>
    /// Passes the directory's full list straight through; no filtering happens here.
    /// </summary>
    public Task<IReadOnlyList<OrganizationSummary>> CustomerChoicesAsync(CancellationToken ct = default)
    {
        return _organizations.AllAsync(ct);
    }

    /// <summary>
    /// Empty when no lane store was wired.
    /// </summary>
    public async Task<IReadOnlyList<Lane>> LaneChoicesAsync(CancellationToken ct = default)
    {
        return _lanes is null
            ? System.Array.Empty<Lane>()
            : await _lanes.ListAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every steamship line, named. Empty when the host wired none — the picker
    /// then offers no choice rather than failing.
    /// </summary>
    public async Task<IReadOnlyList<(string OrganizationId, string Name, string Scac)>> SteamshipLineChoicesAsync(
        CancellationToken ct = default)
    {
        if (_shippingLines is null)
        {
            return System.Array.Empty<(string, string, string)>();
        }

        // Falls back to the SCAC as the display name when the directory has no organization for a
        // line, and prefers TradingName over Name when both exist.
        IReadOnlyList<ShippingLine> all = await _shippingLines.ListAsync(ct).ConfigureAwait(false);
        IReadOnlyList<OrganizationSummary> orgs =
            await _organizations.ByIdsAsync(all.Select(l => l.OrganizationId).ToList(), ct).ConfigureAwait(false);
        Dictionary<string, string> names =
            orgs.ToDictionary(o => o.Id, o => o.TradingName ?? o.Name, StringComparer.Ordinal);
        return all.Select(l =>
            (l.OrganizationId, names.GetValueOrDefault(l.OrganizationId, l.Scac), l.Scac)).ToList();
    }

    /// <summary>
    /// Checks the move against Transitions and stamps ChangedAt; a refused move leaves the stored
    /// booking untouched. Cancelled to Confirmed is refused, because Cancelled only goes back to
    /// Booked.
    /// </summary>
    public async Task<BookingSaved> TransitionAsync(string reference, BookingStatus target, CancellationToken ct = default)
    {
        if (await _bookings.GetAsync(reference, ct).ConfigureAwait(false) is not { } booking)
        {
            return new BookingSaved(null, NotFound);
        }

        if (!Transitions[booking.Status].Contains(target))
        {
            return new BookingSaved(null, string.Format(CultureInfo.InvariantCulture, TransitionNotAllowed, booking.Status, target));
        }

        var moved = booking with { Status = target, ChangedAt = _clock.GetUtcNow() };
        // Saved as an update (create false), so no new reference is drawn.
        await _bookings.SaveAsync(moved, false, ct).ConfigureAwait(false);
        return new BookingSaved(moved, null);
    }

    /// <summary>
    /// Raises a booking from an accepted quote, which then flips to converted.
    ///
    /// The booking is looked up by the quote's reference first: a retry finds
    /// it, and of two posts racing, the second save is refused. Only after the
    /// booking exists is the quote marked.
    /// </summary>
    public async Task<BookingSaved> ConvertAsync(string quoteRef, CancellationToken ct = default)
    {
        // A blank reference throws rather than returning QuoteNotFound.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(quoteRef);
        if (await _quotes.GetAsync(quoteRef, ct).ConfigureAwait(false) is not { } quote)
        {
            return new BookingSaved(null, QuoteNotFound);
        }

        // Checked before kind and status, so a converted quote reports where it was booked instead
        // of the general OnlyAccepted text.
        if (quote.Status == QuoteStatus.Converted)
        {
            return new BookingSaved(null,
                string.Format(CultureInfo.InvariantCulture, AlreadyBooked, quote.BookingRef ?? "a booking"));
        }

        if (quote.Kind == QuoteKind.PriceSheet)
        {
            return new BookingSaved(null, PriceSheetNotBooked);
        }

        if (quote.Status != QuoteStatus.Accepted)
        {
            return new BookingSaved(null, OnlyAccepted);
        }

        var now = _clock.GetUtcNow();
        /// <summary>
        /// Keyed by the quote, so a double-submit lands on the booking already
        /// here rather than a second one.
        /// </summary>
        if (await _bookings.ByQuoteAsync(quote.Ref, ct).ConfigureAwait(false) is not { } booking)
        {
            // Copies the quote's customer reference, organization, lane and party list, invoices
            // on each completed order, starts Booked, stamps now, and passes the quote reference
            // along.
            booking = new Booking(
                await _bookings.NextReferenceAsync(ct).ConfigureAwait(false),
                quote.CustomerRef,
                quote.CustomerOrganizationId,
                quote.LaneCode,
                InvoiceWhen.OnEachOrderCompleted,
                quote.Ref,
                "",
                "",
                "",
                null, BookingStatus.Booked, new DateTimeOffset?(now), quote.PartyList);
            /// <summary>
            /// Two tabs that both read empty will both save, and the store
            /// refuses the second — which then resolves to the booking the
            /// first one won, not to an error.
            /// </summary>
            try
            {
                await _bookings.SaveAsync(booking, create: true, ct).ConfigureAwait(false);
            }
            catch (QuoteAlreadyBookedException)
            {
                // A refusal with nothing stored for the quote means the store is inconsistent, and
                // that throws instead of trying a second save.
                booking = await _bookings.ByQuoteAsync(quote.Ref, ct).ConfigureAwait(false)
                    ?? throw new System.InvalidOperationException(
                        $"The store refused a second booking for {quote.Ref} but holds none.");
            }
        }

        IReadOnlyList<QuoteContainer> lines =
            await _quoteContainers.ListAsync(ct).ConfigureAwait(false);
        // Quote lines are read from the whole store and narrowed to this quote in Seq order, which
        // fixes the numbering of the containers.
        var lineList = lines.Where(c => c.QuoteRef == quote.Ref)
            .OrderBy(c => c.Seq)
            .ToList();
        /// <summary>
        /// The size is each line's size, repeated for its quantity; past those,
        /// every container falls back to the quote's own equipment.
        /// </summary>
        var expected = lineList.SelectMany(c => System.Linq.Enumerable.Repeat(c.Size, System.Math.Max(c.Qty, 0))).ToList();
        // Maps each quote line id to the booking container id of that line's first container, so
        // per-container charges follow it. Lines with Qty 2, 0 and 1 map the first to position 1
        // and the third to position 3. The Qty 0 line gets no entry, and a negative Qty counts as
        // 0.
        var containerForLine = new Dictionary<string, string>(StringComparer.Ordinal);
        var seq = 0;
        foreach (QuoteContainer l in lineList)
        {
            if (l.Qty > 0)
            {
                // Built with the same booking reference, position, size and empty number that the
                // loop below uses for that position, so its Id is the one that line is saved
                // under.
                containerForLine[l.Id] = new BookingContainer(booking.Ref, seq + 1, l.Size, "").Id;
            }

            seq += System.Math.Max(l.Qty, 0);
        }

        // The quote's expected count can run past its lines. With sizes S, S, L and
        // ContainersExpected 5, positions 4 and 5 take quote.Equipment. A larger line total wins
        // over a smaller count.
        var count = System.Math.Max(expected.Count, quote.ContainersExpected);
        for (var i = 0; i < count; i++)
        {
            var line = new BookingContainer(booking.Ref, i + 1,
                i < expected.Count ? expected[i] : quote.Equipment,
                "");
            await _containerLines.SaveAsync(line, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The quote's pending charges carry over, per-container ones on the
        /// container they were quoted on. The booking's own charges already
        /// sit ahead of them, so numbering starts past those.
        /// </summary>
        IReadOnlyList<Charge> existing = await _charges.ForOwnerAsync(ChargeOwnerKind.Booking, booking.Ref, ct).ConfigureAwait(false);
        var next = existing.Select(c => c.Line).DefaultIfEmpty(0).Max();
        // Only pending quote charges are carried; charges in any other state stay on the quote.
        foreach (Charge charge in (await _charges.ForOwnerAsync(ChargeOwnerKind.Quote, quote.Ref, ct).ConfigureAwait(false)).Where(c => c.State == ChargeState.Pending).OrderBy(c => c.Line))
        {
            // A per-container charge whose quote line has no mapping, such as a Qty 0 line, ends
            // up with an empty container line id. Charges of any other scope always get an empty
            // one.
            await _charges.SaveAsync(charge with
            {
                OwnerKind = ChargeOwnerKind.Booking,
                OwnerRef = booking.Ref,
                Line = ++next,
                MovedFrom = quote.Ref,
                ContainerLineId = charge.Scope == ChargeScope.PerContainer
                    ? containerForLine.GetValueOrDefault(charge.ContainerLineId, "")
                    : "",
            }, ct).ConfigureAwait(false);
        }

        // The quote is marked last. If anything above throws, it stays Accepted, so the convert
        // can be posted again.
        await _quotes.SaveAsync(quote with
        {
            Status = QuoteStatus.Converted,
            BookingRef = booking.Ref,
            ChangedAt = now,
        }, false, ct).ConfigureAwait(false);
        return new BookingSaved(booking, null);
    }

    /// <summary>
    /// The refusal for a posted container grid, or <c>null</c> when it's worth
    /// storing.
    /// </summary>
    public static string ContainersRefusal(IReadOnlyList<(string Size, string Number)> lines)
    {
        // Size is checked before numbers, so a grid with both faults reports the missing size.
        // Numbers are judged after Normalise, so " abcu 123 4567" passes as ABCU1234567, and an
        // empty number is allowed.
        System.ArgumentNullException.ThrowIfNull(lines);
        if (lines.Any(l => string.IsNullOrWhiteSpace(l.Size)))
        {
            return ContainerSizeRequired;
        }

        return lines.Select(l => Normalise(l.Number)).Any(n => n.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(n, @"^[A-Z]{4}[0-9]{7}$"))
            ? ContainerNumberShape
            : null;
    }

    /// <summary>
    /// Removes every whitespace character, not only those at the ends, and upper-cases the rest;
    /// null becomes empty.
    /// </summary>
    private static string Normalise(string number) =>
        new string((number ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Reads every container line and keeps this booking's, in Seq order; an unknown reference
    /// gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<BookingContainer>> ContainersAsync(string reference, CancellationToken ct = default)
    {
        IReadOnlyList<BookingContainer> all = await _containerLines.ListAsync(ct).ConfigureAwait(false);
        return all.Where(c => c.BookingRef == reference).OrderBy(c => c.Seq).ToList();
    }

    /// <summary>
    /// Refusal text naming the open order that still holds a line the grid removed.
    /// </summary>
    public static string LineOnOpenOrder(string orderRef) => "On " + orderRef + ". A line on an open order cannot be removed.";

    /// <summary>
    /// Replaces the booking's container lines as a whole: the form is one table
    /// and the save sees all of it. New ids are drawn past every one this
    /// booking holds or an order or charge still names.
    /// </summary>
    public async Task<string> SaveContainersAsync(string reference, IReadOnlyList<(string Id, string Size, string Number)> lines, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(lines);
        if (await _bookings.GetAsync(reference, ct).ConfigureAwait(false) is not { } booking)
        {
            return NotFound;
        }

        // Validation sees only size and number; ids play no part in ContainersRefusal.
        var pr = lines.Select(l => (l.Size, l.Number)).ToList();
        if (ContainersRefusal(pr) is { } refusal)
        {
            return refusal;
        }

        // Normalised once here, and this same list is what gets stored and registered below.
        var numbers = lines.Select(l => Normalise(l.Number)).ToList();
        List<BookingContainer> existing = (await _containerLines.ListAsync(ct).ConfigureAwait(false))
            .Where(l => l.BookingRef == reference).ToList();
        // Ids the form still carries. Every existing line outside this set is being removed, and a
        // blank id marks a new line.
        var kept = lines.Select(l => l.Id).Where(id => id is { Length: > 0 }).ToHashSet(StringComparer.Ordinal);
        // The reads cover every booking's lines and containers so each order's status can be
        // judged, and OrderService.IsOpen decides what counts as open.
        OrderReads reads = await ReadsAsync(ct).ConfigureAwait(false);
        List<Order> orders = _orders is null
            ? new List<Order>()
            : (await _orders.ListAsync(ct).ConfigureAwait(false))
                .Where(o => OrderService.IsOpen(reads.StatusOf(o))).ToList();
        // The first removed line found on an open order stops the whole save before anything is
        // deleted, so the stored grid stays as it was.
        foreach (BookingContainer gone in existing.Where(l => !kept.Contains(l.Id)))
        {
            Order open = orders.FirstOrDefault(o => o.LineIds.Contains(gone.Id));
            if (open is not null)
            {
                return LineOnOpenOrder(open.Ref);
            }
        }

        // Taken from the lines held before the delete below and the ids any order or charge still
        // names. With ids B7:1, B7:2 and B7:5, new lines become B7:6, B7:7, so a removed id that
        // an order or charge names is never handed out again.
        var named = (_orders is null
                ? Enumerable.Empty<string>()
                : (await _orders.ListAsync(ct).ConfigureAwait(false)).SelectMany(o => o.LineIds))
            .Concat((await _charges.ForOwnerAsync(ChargeOwnerKind.Booking, reference, ct).ConfigureAwait(false))
                .Select(c => c.ContainerLineId))
            .Concat((await _charges.MovedFromAsync(reference, ct).ConfigureAwait(false))
                .Select(c => c.ContainerLineId))
            .Where(id => id is { Length: > 0 } && id.StartsWith(reference + ":", StringComparison.Ordinal));
        // SuffixOf parses the digits after the last colon with NumberStyles.None, so B7:12 gives
        // 12 and a non-numeric tail gives 0. With nothing held or named, the first new line is
        // reference:1.
        var next = existing.Select(l => l.Id).Concat(named).Select(id => SuffixOf(id)).DefaultIfEmpty(0).Max();
        // All of the booking's lines are removed and the posted grid is written back, so positions
        // are renumbered 1..n in posted order while posted ids are kept.
        await _containerLines.DeleteForBookingAsync(reference, ct).ConfigureAwait(false);
        for (var i = 0; i < lines.Count; i++)
        {
            // A posted id is kept as given; a blank one takes the next free suffix.
            var id = lines[i].Id is { Length: > 0 } given
                ? given
                : $"{reference}:{++next}";
            await _containerLines.SaveAsync(new BookingContainer(reference, i + 1,
                lines[i].Size.Trim(), numbers[i], id), ct).ConfigureAwait(false);
            // A non-empty number not yet in the container store is registered as Available, with
            // the booking's steamship line, MBL and customer. A number already there is left
            // unchanged.
            if (_containers is not null && numbers[i].Length > 0
                && await _containers.GetAsync(numbers[i], ct).ConfigureAwait(false) is null)
            {
                await _containers.SaveAsync(new Container(numbers[i], lines[i].Size.Trim(),
                    booking.SteamshipLineOrganizationId, booking.Mbl, booking.CustomerOrganizationId, "",
                    null, 0m, "", "", ContainerStatus.Available, _clock.GetUtcNow(),
                    null, null, null), create: true, ct).ConfigureAwait(false);
            }
        }

        // Null means the grid was stored.
        return null;
    }

    /// <summary>
    /// 0 for an id without one.
    /// </summary>
    private static int SuffixOf(string id) =>
        int.TryParse(id[(id.LastIndexOf(':') + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// The booking's own charges, sorted by line number.
    /// </summary>
    public async Task<IReadOnlyList<Charge>> ChargesAsync(string reference, CancellationToken ct = default)
    {
        IReadOnlyList<Charge> all = await _charges.ForOwnerAsync(ChargeOwnerKind.Booking, reference, ct)
            .ConfigureAwait(false);
        return all.OrderBy(c => c.Line).ToList();
    }

    /// <summary>
    /// Charges that left this booking and now sit on orders, sorted by order reference (ordinal)
    /// and then by line. Moved charges owned by anything else are filtered out.
    /// </summary>
    public async Task<IReadOnlyList<Charge>> MovedToOrdersAsync(string reference, CancellationToken ct = default)
    {
        IReadOnlyList<Charge> moved = await _charges.MovedFromAsync(reference, ct).ConfigureAwait(false);
        return moved
            .Where(c => c.OwnerKind == ChargeOwnerKind.Order)
            .OrderBy(c => c.OwnerRef, StringComparer.Ordinal)
            .ThenBy(c => c.Line)
            .ToList();
    }

    /// <summary>
    /// Empty when there is no contact directory or the id is blank. Archived contacts are skipped,
    /// and the role is the first one the contact holds for this organization, or empty when it
    /// holds none.
    /// </summary>
    public async Task<IReadOnlyList<PartyContact>> PartyContactsAsync(string organizationId, CancellationToken ct = default)
    {
        if (_partyContacts is null || string.IsNullOrWhiteSpace(organizationId))
        {
            return System.Array.Empty<PartyContact>();
        }

        IReadOnlyList<ContactRecord> all = await _partyContacts.ForOrganizationAsync(organizationId, ct)
            .ConfigureAwait(false);
        return all.Where(p => !p.Contact.IsArchived)
            .Select(p => new PartyContact(
                p.Contact.Id,
                p.Contact.Name,
                p.ActsFor.FirstOrDefault(a => a.OrganizationId == organizationId)?.Role ?? "",
                p.Contact.Phone,
                p.Contact.Email))
            .ToList();
    }

    /// <summary>
    /// The codes named in used are fetched by id next to the live ones, so codes that LiveAsync
    /// leaves out still reach ChargeCodeMerge.Of.
    /// </summary>
    public async Task<IReadOnlyList<ChargeCodeSummary>> ChargeCodeChoicesAsync(IReadOnlyCollection<string> used,
        CancellationToken ct = default)
    {
        if (_chargeCodes is null)
        {
            return System.Array.Empty<ChargeCodeSummary>();
        }

        IReadOnlyList<ChargeCodeSummary> live =
            await _chargeCodes.LiveAsync(ct).ConfigureAwait(false);
        IReadOnlyList<ChargeCodeSummary> missing = await _chargeCodes.ByIdsAsync(used, ct).ConfigureAwait(false);
        return ChargeCodeMerge.Of(live, missing);
    }

    /// <summary>
    /// Passes the booking's current container line ids to ChargeLines.SaveAsync along with the
    /// lines. NotFound comes back when the booking is missing, before anything is written.
    /// </summary>
    public async Task<string> SaveChargesAsync(string reference, IReadOnlyList<ChargeLineInput> lines, CancellationToken ct = default)
    {
        return await _bookings.GetAsync(reference, ct).ConfigureAwait(false) is null
            ? NotFound
            : await ChargeLines.SaveAsync(_charges, ChargeOwnerKind.Booking, reference, lines,
                ct, (await _containerLines.ListAsync(ct).ConfigureAwait(false))
                    .Where(c => c.BookingRef == reference).Select(c => c.Id).ToList()).ConfigureAwait(false);
    }

    /// <summary>
    /// No order store means no open orders.
    /// </summary>
    private async Task<IReadOnlyList<Order>> OpenOrdersAsync(CancellationToken ct)
    {
        if (_orders is null)
        {
            return System.Array.Empty<Order>();
        }

        var reads = await ReadsAsync(ct).ConfigureAwait(false);
        var all = await _orders.ListAsync(ct).ConfigureAwait(false);
        return all.Where(o => OrderService.IsOpen(reads.StatusOf(o))).ToList();
    }

    /// <summary>
    /// Indexes every container line by id and every container by number. ToDictionary throws if
    /// either store returns a repeated key.
    /// </summary>
    private async Task<OrderReads> ReadsAsync(CancellationToken ct)
    {
        IReadOnlyList<BookingContainer> lines = await _containerLines.ListAsync(ct).ConfigureAwait(false);
        IReadOnlyDictionary<string, BookingContainer> booked = lines.ToDictionary(l => l.Id, StringComparer.Ordinal);
        var loaded = _containers is null
            ? new Dictionary<string, Container>(StringComparer.Ordinal)
            : (await _containers.ListAsync(ct).ConfigureAwait(false)).ToDictionary(c => c.Num, StringComparer.Ordinal);
        return new OrderReads(booked, (IReadOnlyDictionary<string, Container>)loaded);
    }

    /// <summary>
    /// Removing is refused while an open order points at the booking.
    /// </summary>
    public async Task<string> DeleteAsync(string reference, CancellationToken ct = default)
    {
        // A blank reference throws instead of returning NotFound.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        if (await _bookings.GetAsync(reference, ct).ConfigureAwait(false) is not { } booking)
        {
            return NotFound;
        }

        IReadOnlyList<Charge> charges = await _charges.ForOwnerAsync(ChargeOwnerKind.Booking, reference, ct)
            .ConfigureAwait(false);
        // Counts the open orders for this booking across the whole order store.
        var openOrders = (await OpenOrdersAsync(ct).ConfigureAwait(false)).Count(o => o.BookingRef == reference);
        if (DeleteRefusal(booking, charges.Any(c => c.State == ChargeState.Invoiced), openOrders) is { } refusal)
        {
            return refusal;
        }

        // Charges go first, then container lines, and the booking row itself last.
        await _charges.DeleteForOwnerAsync(ChargeOwnerKind.Booking, reference, ct).ConfigureAwait(false);
        await _containerLines.DeleteForBookingAsync(reference, ct).ConfigureAwait(false);
        await _bookings.DeleteAsync(reference, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Checks in a fixed order, open orders first, then quote origin, then invoiced charges, and
    /// reports the first that applies. A booking raised from Q12 that has an invoiced charge and no
    /// open orders gets the quote message. It reads no store and needs only the booking and the two
    /// facts passed in.
    /// </summary>
    public static string DeleteRefusal(Booking booking, bool anyInvoiced, int openOrders = 0)
    {
        System.ArgumentNullException.ThrowIfNull(booking);
        if (openOrders > 0)
        {
            return OrdersOpenCannotDelete;
        }

        if (booking.FromQuoteRef is { } quote)
        {
            return string.Format(CultureInfo.InvariantCulture, FromQuoteCannotDelete, quote);
        }

        return anyInvoiced ? InvoicedCannotDelete : null;
    }

    /// <returns>A reason when a link fails to resolve, <c>null</c> when all hold.</returns>
    private async Task<string> Unknown(Booking booking, CancellationToken ct)
    {
        // Both organization ids are resolved in one directory call; empty ones are not sent.
        var ids = new[] { booking.CustomerOrganizationId, booking.SteamshipLineOrganizationId }.Where(id => id.Length > 0).ToList();
        var named = (await _organizations.ByIdsAsync(ids, ct)
            .ConfigureAwait(false)).Select(o => o.Id).ToHashSet(StringComparer.Ordinal);
        // A customer is required, so an empty id is refused as unknown.
        if (booking.CustomerOrganizationId.Length == 0 || !named.Contains(booking.CustomerOrganizationId))
        {
            return CustomerUnknown;
        }

        // The steamship line is optional and checked only when set.
        if (booking.SteamshipLineOrganizationId.Length > 0 && !named.Contains(booking.SteamshipLineOrganizationId))
        {
            return LineUnknown;
        }

        // A non-empty lane must exist in the lane store; with no lane store wired, any lane code
        // is refused.
        return booking.LaneCode is { Length: > 0 } lane
            && (_lanes is null || await _lanes.GetAsync(lane, ct).ConfigureAwait(false) is null)
            ? LaneUnknown
            : null;
    }

    /// <summary>
    /// Booked goes to Confirmed or Cancelled, Confirmed to Cancelled or back to Booked, and
    /// Cancelled only back to Booked. Same-status moves are not listed, so TransitionAsync refuses
    /// them.
    /// </summary>
    public static IReadOnlyDictionary<BookingStatus, IReadOnlyList<BookingStatus>> Transitions { get; } = new Dictionary<BookingStatus, IReadOnlyList<BookingStatus>>
    {
        [BookingStatus.Booked] = new[] { BookingStatus.Confirmed, BookingStatus.Cancelled },
        [BookingStatus.Confirmed] = new[] { BookingStatus.Cancelled, BookingStatus.Booked },
        [BookingStatus.Cancelled] = new[] { BookingStatus.Booked },
    };

}
