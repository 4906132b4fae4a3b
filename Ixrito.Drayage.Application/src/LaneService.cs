namespace Ixrito.Drayage.Application;

/// <summary>
/// The intake of the lane setup, and the only place a lane is written. The boundary checks
/// what can be checked against the stores — a code that does not exist is never accepted.
/// </summary>
public sealed class LaneService(ILaneStore lanes, ITerminalStore terminals, IPlaceStore? places = null)
{
    /// <summary>
    /// The lane store is the only thing this service writes; the terminal store is only read, to
    /// resolve and check codes.
    /// </summary>
    private readonly ILaneStore store = lanes;
    private readonly ITerminalStore vocabulary = terminals;
    // The ports, for a lane whose origin names none. Optional: a caller that holds only terminals
    // and lanes still saves.
    private readonly IPlaceStore? portVocabulary = places;

    // Every refusal the service gives, named once.
    public const string CodeRequired = "A lane needs its own code before it can be saved — the app does not number lanes.";
    public const string PairRequired = "Pick the origin terminal and the destination. A lane is the pair.";
    public const string PortNotOrigins = "{0} is at {1}, not {2}. A lane’s port is its origin terminal’s port.";
    public const string ZonesNotBuilt = "No zone exists yet. Create one in Zones before a lane can end at a zone.";
    public const string RouteTaken = "{0} · {1} already runs {2} → {3}. One lane per origin and destination — use that lane, or edit it.";
    public const string OriginUnknown = "That origin terminal is not in your list.";
    public const string DestinationUnknown = "That destination terminal is not in your list.";
    public const string DestinationIsOrigin = "A lane ends somewhere other than where it starts.";
    public const string PortRequired = "A lane needs its port, so volume rolls up by port. The origin terminal has none — give it one on Terminals.";
    public const string MilesInvalid = "Miles is a whole number, zero or more.";
    public const string CodeTaken = "Another lane already has that code.";

    /// <summary>Every lane, with its endpoints resolved for the screen.</summary>
    public async Task<IReadOnlyList<LaneRow>> ListAsync(CancellationToken ct = default)
    {
        var all = await store.ListAsync(ct).ConfigureAwait(false);
        // Ordinal keys: terminal ids are matched exactly as stored, so a case variant resolves to
        // no terminal and the row shows a null endpoint.
        var byID = (await vocabulary.ListAsync(ct).ConfigureAwait(false)).ToDictionary(t => t.Id, StringComparer.Ordinal);
        // With no place store every row gets a null port, but the list still loads.
        var ports = portVocabulary is null
            ? new Dictionary<string, Place>(StringComparer.Ordinal)
            : (await portVocabulary.ListAsync(ct).ConfigureAwait(false)).ToDictionary(p => p.Locode, StringComparer.Ordinal);
        return
        [
            .. all.Select(
            l => new LaneRow(
                l,
                byID.GetValueOrDefault(l.OriginTerminalId),
                l.DestinationKind == LaneDestinationKind.Facility
                    ? byID.GetValueOrDefault(l.DestinationRef) : (Terminal?)null,
                ports.GetValueOrDefault(l.PortLocode))),
        ];
    }

    /// <summary>
    /// Saves a lane, trimming what was typed. A code the store already holds is refused only when
    /// the caller meant to create — on save it is an edit.
    /// </summary>
    public async Task<LaneSaved> SaveAsync(Lane lane, bool create, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(lane);
        var code = lane.Code.Trim();
        if (code.Length == 0) return new LaneSaved(null, CodeRequired);

        var originId = lane.OriginTerminalId.Trim();
        // The destination is required only for a terminal lane; a zone lane with no destination
        // falls through to the zone refusal, which is the truer answer.
        if (originId.Length == 0 || (lane.DestinationRef.Trim().Length == 0 && lane.DestinationKind == LaneDestinationKind.Facility))
            return new LaneSaved(null, PairRequired);

        // The origin is checked against the store before the zone test, so an unknown origin is
        // reported first even on a zone lane.
        var origin = await vocabulary.GetAsync(originId, ct).ConfigureAwait(false);
        if (origin is null) return new LaneSaved(null, OriginUnknown);

        // A zone destination is refused until zones exist.
        if (lane.DestinationKind == LaneDestinationKind.Zone)
            return new LaneSaved(null, ZonesNotBuilt);

        var destinationId = lane.DestinationRef.Trim();
        // Compared after trimming both sides, so " T1" to "T1" is still refused as the same place.
        if (destinationId == originId) return new LaneSaved(null, DestinationIsOrigin);

        var destination = await vocabulary.GetAsync(destinationId, ct).ConfigureAwait(false);
        if (destination is null) return new LaneSaved(null, DestinationUnknown);

        // Normalised before comparing, so a typed port differing from the origin's only in form
        // still matches it.
        var portLocode = Place.NormaliseLocode(lane.PortLocode);
        // The port of the origin terminal wins. A typed port that disagrees is refused — a
        // lane in two ports at once would roll up into both.
        if (origin.PortLocode.Length > 0)
        {
            if (portLocode.Length > 0 && portLocode != origin.PortLocode)
                return new LaneSaved(null, Format(PortNotOrigins, origin.Name, origin.PortLocode, portLocode));
            // A blank typed port takes the origin's, so the stored lane always carries the
            // origin's port when the origin has one.
            portLocode = origin.PortLocode;
        }
        else if (portLocode.Length == 0)
        {
            return new LaneSaved(null, PortRequired);
        }

        // Null miles passes; only a value below zero is refused.
        if (lane.Miles is < 0) return new LaneSaved(null, MilesInvalid);

        // The stored record holds the trimmed values, which the route lookup below compares
        // against.
        var stored = lane with
        {
            Code = code,
            Name = lane.Name.Trim(),
            PortLocode = portLocode,
            OriginTerminalId = originId,
            DestinationRef = destinationId,
        };

        // Code and route uniqueness are left to the store, so two concurrent saves are still
        // decided in one place.
        try
        {
            await store.SaveAsync(stored, create, ct).ConfigureAwait(false);
        }
        catch (LaneConflictException e) when (e.Conflict == LaneConflict.Code)
        {
            return new LaneSaved(null, CodeTaken);
        }
        catch (LaneConflictException)
        {
            // The store names only the kind of conflict, so the clashing lane is looked up again
            // to name it; excluding this code keeps the lane from being reported against itself on
            // an edit.
            var taken = (await store.ListAsync(ct).ConfigureAwait(false))
                .FirstOrDefault(l => l.Code != code
                                     && l.OriginTerminalId == originId
                                     && l.DestinationKind == stored.DestinationKind
                                     && l.DestinationRef == destinationId);
            // If the clashing lane is gone by the time of the lookup, the message still reads,
            // with "Another lane" and a dash.
            return new LaneSaved(null, Format(
                RouteTaken,
                taken?.Code ?? "Another lane",
                taken?.Name is { Length: > 0 } name ? name : "—",
                origin.Name,
                destination.Name));
        }
        return new LaneSaved(stored, null);
    }

    /// <summary>
    /// Invariant culture keeps the refusal text the same whatever the server's locale.
    /// </summary>
    private static string Format(string template, params object[] values) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, template, values);

    /// <summary>The origin and a terminal destination are the same choice, so one list serves both.</summary>
    public Task<IReadOnlyList<Terminal>> TerminalChoicesAsync(CancellationToken ct = default)
        => vocabulary.ListAsync(ct);

    /// <summary>The ports that can be named — the seaports. An airport closes no lane.</summary>
    public async Task<IReadOnlyList<Place>> PortChoicesAsync(CancellationToken ct = default)
    {
        // No place store means no ports to offer, rather than a failure.
        if (portVocabulary is null) return [];
        var all = await portVocabulary.ListAsync(ct).ConfigureAwait(false);
        var seaports = new List<Place>();
        seaports.AddRange(all.Where(p => p.Kind == PlaceKind.Seaport));
        return seaports;
    }

    /// <summary>
    /// The destinations a route may end at: every terminal but the origin, or no zone until one
    /// exists.
    /// </summary>
    public static IReadOnlyList<Terminal> DestinationChoices(
        IEnumerable<Terminal> all,
        LaneDestinationKind kind,
        string originId)
    {
        // Empty for zones, matching the refusal SaveAsync gives for any zone lane.
        if (kind == LaneDestinationKind.Zone) return Array.Empty<Terminal>();
        var destinations = new List<Terminal>();
        destinations.AddRange(all.Where(t => t.Id != originId));
        return destinations;
    }

    /// <summary>
    /// The route refusals the client can give while the operator types, so Save is not the first
    /// the operator hears of it. Mirrors <see cref="SaveAsync"/> on the fields the form holds —
    /// an unknown origin is passed over, since the vocabulary may still be loading.
    /// </summary>
    public static string? RouteRefusal(Terminal? origin, string? portLocode, LaneDestinationKind? kind)
    {
        // The zone check comes first, as in SaveAsync, so the operator sees that refusal before
        // any port disagreement.
        if (kind == LaneDestinationKind.Zone) return ZonesNotBuilt;
        var portLocode1 = Place.NormaliseLocode(portLocode ?? "");
        // A null origin or one with no port gives no refusal here; SaveAsync still applies its own
        // checks.
        if (origin is { PortLocode.Length: > 0 } port
            && portLocode1.Length > 0 && portLocode1 != port.PortLocode)
            return Format(PortNotOrigins, port.Name, port.PortLocode, portLocode1);
        return null;
    }

    /// <summary>Retires a lane. A code nothing holds is a success.</summary>
    public Task DeleteAsync(string code, CancellationToken ct = default)
    {
        // Blank codes throw rather than silently deleting nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        return store.DeleteAsync(code, ct);
    }
}
