namespace Ixrito.Drayage.Application;


public sealed class TripService
{
    public const string Incomplete = "A trip needs its type, both ends and a date.";
    public const string Held = "The container is on a customs hold. No trip may be raised until it clears.";
    public const string NoOrder = "A trip is raised on an order. That order does not exist.";
    public const string NoTrip = "That trip does not exist.";
    public const string NotPending = "Only a pending trip is changed here. A completed trip is Dispatch's record.";
    private readonly IOrderStore _orders;
    private readonly OrderService _orderReads;
    private readonly ITripStore _trips;
    private readonly ITerminalStore? terminals;
    private readonly IPlaceStore? places;
    private readonly IYardStore? yards;
    private readonly ISiteDirectory? sites;
    private readonly IDriverStore? drivers;
    private readonly IOrganizationDirectory? organizations;

    /// <summary>
    /// Only orders, order reads and trips are required. Each pick-list store may be absent, and its
    /// list then comes back empty.
    /// </summary>
    public TripService(IOrderStore orders, OrderService orderReads, ITripStore trips, ITerminalStore? terminals = null, IPlaceStore? places = null, IYardStore? yards = null, ISiteDirectory? sites = null, IDriverStore? drivers = null, IOrganizationDirectory? organizations = null)
    {
        this.terminals = terminals;
        this.places = places;
        this.yards = yards;
        this.sites = sites;
        this.drivers = drivers;
        this.organizations = organizations;

        _orders = orders ?? throw new ArgumentNullException(nameof(orders));
        _orderReads = orderReads ?? throw new ArgumentNullException(nameof(orderReads));
        _trips = trips ?? throw new ArgumentNullException(nameof(trips));
    }

    /// <summary>Why a <paramref name="draft"/> cannot be saved yet, or null when it can.</summary>
    /// <remarks>
    /// Raising is all or nothing. A trip half-set is a trip counted as on its way when it is not,
    /// and the operator pressed Save in the belief it was recorded. So a draft is refused while any
    /// part of it is missing.
    /// </remarks>
    public static string? Refusal(TripDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // Start, end time and driver are optional; only type, both ends and date are required.
        var complete = draft.Type is not null && Complete(draft.From) && Complete(draft.To) && draft.Date is not null;
        return complete ? null : Incomplete;
    }

    /// <summary>
    /// An id of only whitespace counts as missing.
    /// </summary>
    private static bool Complete(TripEnd? end) => end is not null && !string.IsNullOrWhiteSpace(end.Id);

    /// <summary>The number the next trip on <paramref name="orderRef"/> takes.</summary>
    public async Task<int> NextSeqAsync(string orderRef, CancellationToken ct = default)
    {
        var existing = await _trips.ForOrderAsync(orderRef, ct).ConfigureAwait(false);
        // The next number is one past the highest, not the count, so numbers freed by a removal
        // are not refilled below the top. With seqs 1, 2 and 4 the next is 5; with 4 removed it is
        // 3. An order with no trips starts at 1.
        return existing.Count == 0 ? 1 : existing.Max(t => t.Seq) + 1;
    }

    /// <summary>Why a trip on this order cannot be raised, or null when it can be.</summary>
    /// <remarks>
    /// A container on a customs hold has no haul to raise. The refusal is named, because a
    /// queue that simply declines to add a row looks like a queue that is broken.
    /// </remarks>
    public async Task<string?> RaiseRefusalAsync(string orderRef, CancellationToken ct = default)
    {
        // A blank ref is treated as an unknown order without asking the store.
        var order = string.IsNullOrWhiteSpace(orderRef) ? null
            : await _orders.GetAsync(orderRef, ct).ConfigureAwait(false);
        if (order is null)
        {
            return NoOrder;
        }

        var reads = await _orderReads.ReadsAsync(ct).ConfigureAwait(false);
        return reads.StatusOf(order) == ContainerStatus.Held ? Held : null;
    }

    /// <summary>Raises a trip on an order, refused while the order is held or the draft is incomplete.</summary>
    public async Task<TripSaved> RaiseAsync(string orderRef, TripDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // The order and hold are checked before the draft, so a held or unknown order is the
        // reason given even when the draft is also incomplete.
        var gate = await RaiseRefusalAsync(orderRef, ct).ConfigureAwait(false);
        if (gate is not null)
        {
            return new TripSaved(null, gate);
        }

        var shape = Refusal(draft);
        if (shape is not null)
        {
            return new TripSaved(null, shape);
        }

        var seq = await NextSeqAsync(orderRef, ct).ConfigureAwait(false);
        var reference = await _trips.NextReferenceAsync(ct).ConfigureAwait(false);
        // The null-forgiving operators rest on Refusal having passed. Date, times and driver are
        // left null here and filled by Apply.
        var trip = Apply(new Trip(reference, orderRef, seq, draft.Type!.Value, draft.From!, draft.To!, null, null, null, null, TripStatus.Pending), draft);
        await _trips.SaveAsync(trip, create: true, ct).ConfigureAwait(false);
        return new TripSaved(trip, null);
    }

    /// <summary>Changes a pending trip. Dispatch marks it done and does not come through here.</summary>
    public async Task<TripSaved> EditAsync(string tripRef, TripDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        var held = await FindAsync(tripRef, ct).ConfigureAwait(false);
        if (held is null)
        {
            return new TripSaved(null, NoTrip);
        }

        // A trip that is no longer pending is refused before its draft is looked at.
        if (held.Status != TripStatus.Pending)
        {
            return new TripSaved(null, NotPending);
        }

        var shape = Refusal(draft);
        if (shape is not null)
        {
            return new TripSaved(null, shape);
        }

        // Only type and ends are replaced here; the ref, order, seq and status stay as held.
        var trip = Apply(held with { Type = draft.Type!.Value, From = draft.From!, To = draft.To! }, draft);
        await _trips.SaveAsync(trip, create: false, ct).ConfigureAwait(false);
        return new TripSaved(trip, null);
    }

    /// <summary>Takes a pending trip out.</summary>
    /// <remarks>
    /// A completed trip is never deleted: it is the record Dispatch filed.
    /// </remarks>
    public async Task<string?> RemoveAsync(string tripRef, CancellationToken ct = default)
    {
        var trip = await FindAsync(tripRef, ct).ConfigureAwait(false);
        if (trip is null)
        {
            return NoTrip;
        }

        if (trip.Status != TripStatus.Pending)
        {
            return NotPending;
        }

        await _trips.DeleteAsync(trip.Ref, ct).ConfigureAwait(false);
        return null;
    }

    /// <summary>The ends an operator can pick for a trip (terminals, ports, the order customer's sites and yards) and every drayage driver, named.</summary>
    /// <remarks>
    /// Each register contributes its rows under its own id form. The sites are read for the order's
    /// customer organisation. Each driver is offered under its organisation id, named by the
    /// organisation when the lookup succeeds and by the driver's own name otherwise.
    /// </remarks>
    public async Task<TripChoices> ChoicesAsync(string? orderRef, CancellationToken ct = default)
    {
        var terminalRows = terminals is null ? [] : (await terminals.ListAsync(ct).ConfigureAwait(false))
            .Select(t => new TripChoice(t.Id, t.Name)).ToList();
        var portRows = places is null ? [] : (await places.ListAsync(ct).ConfigureAwait(false))
            .Select(p => new TripChoice(p.Locode, p.Name)).ToList();
        var yardRows = yards is null ? [] : (await yards.ListAsync(ct).ConfigureAwait(false))
            .Select(y => new TripChoice(y.Id, y.Name)).ToList();

        IReadOnlyList<TripChoice> siteRows = [];
        // Sites need both the site directory and a known order; otherwise the site list stays
        // empty.
        var order = sites is null || string.IsNullOrEmpty(orderRef) ? null : await _orders.GetAsync(orderRef, ct).ConfigureAwait(false);
        if (order is not null)
        {
            try
            {
                siteRows = [.. (await sites!.ForOrganizationAsync(order.CustomerOrganizationId, false, ct).ConfigureAwait(false))
                    .Select(s => new TripChoice(s.Id, s.Label))];
            }
            catch (AccountingNotComposedException)
            {
                // Without the accounting module there is no list to name the customer's sites from.
                siteRows = [];
            }
        }

        var driverRows = Array.Empty<TripChoice>();
        if (drivers is not null)
        {
            var all = await drivers.ListAsync(ct).ConfigureAwait(false);
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            if (organizations is not null)
            {
                try
                {
                    foreach (var org in await organizations.ByIdsAsync([.. all.Select(d => d.OrganizationId)], ct).ConfigureAwait(false))
                    {
                        // The trading name is preferred over the registered name.
                        names[org.Id] = org.TradingName ?? org.Name;
                    }
                }
                catch (AccountingNotComposedException)
                {
                    // Without the parties there are no organisation names; each driver falls back to its own name.
                }
            }

            var ids = new List<TripChoice>();
            // Each row's id is the driver's organisation id, so drivers sharing an organisation
            // give rows with the same id.
            ids.AddRange(all.Select(d => new TripChoice(d.OrganizationId, names.GetValueOrDefault(d.OrganizationId) ?? NameOf(d))));
            driverRows = [.. ids];
        }

        return new TripChoices(terminalRows, portRows, siteRows, yardRows, driverRows);
    }

    private static string NameOf(DrayageDriver d)
    {
        // Trim keeps a lone first or last name clean: "Ann" and "" give "Ann". When both are
        // empty, the organisation id is shown instead.
        var whole = (d.First + " " + d.Last).Trim();
        return whole.Length > 0 ? whole : d.OrganizationId;
    }

    /// <summary>The word a trip carries for the end's kind.</summary>
    public static string KindName(TripEndKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>The kind a trip word names, or null for a word that is not one.</summary>
    public static TripEndKind? KindOf(string? kind) => kind switch
    {
        "terminal" => TripEndKind.Terminal,
        "port" => TripEndKind.Port,
        "site" => TripEndKind.Site,
        "yard" => TripEndKind.Yard,
        _ => null,
    };

    /// <summary>A composer value (<c>kind:id</c>) as the named end, or null when it names none.</summary>
    public static TripEnd? EndOf(string? text)
    {
        var separator = text?.IndexOf(':') ?? -1;
        // Zero or less means no colon at all or an empty kind, such as ":x".
        if (separator <= 0)
        {
            return null;
        }

        // Only the first colon splits, so "yard:a:b" has the id "a:b"; "port:" has an empty id and
        // names no end.
        var id = text![(separator + 1)..];
        return KindOf(text[..separator]) is { } kind && id.Length > 0 ? new TripEnd(kind, id) : null;
    }

    /// <summary>The composer value an end is written as.</summary>
    public static string EndText(TripEnd end) => KindName(end.Kind) + ":" + end.Id;

    /// <summary>
    /// A blank ref finds nothing; otherwise the match is exact and case-sensitive.
    /// </summary>
    private async Task<Trip?> FindAsync(string tripRef, CancellationToken ct)
        => string.IsNullOrWhiteSpace(tripRef)
            ? null
            : (await _trips.ListAsync(ct).ConfigureAwait(false)).FirstOrDefault(t => t.Ref == tripRef);

    /// <summary>The fields the draft supplies, over the shape the haul was raised with.</summary>
    private static Trip Apply(Trip trip, TripDraft draft) => trip with
    {
        Date = draft.Date,
        Start = draft.Start,
        End = draft.End,
        DriverId = string.IsNullOrWhiteSpace(draft.DriverId) ? null : draft.DriverId,
    };
}
