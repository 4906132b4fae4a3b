using System;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The terminals this company keeps, and the rule that decides when a terminal has enough on file to be
/// worth using.
/// </summary>
/// <remarks>
/// <para>
/// Two of the rules here are worth singling out because each is checked in code rather than read off a form:
/// </para>
/// <list type="bullet">
/// <item>a terminal's <b>port</b> must be a seaport this company has put on file &#8212; the route into that
/// terminal is measured to the port, and a code the places list has never seen is a route nobody can read;</item>
/// <item>the <b>gate contact</b>, when one is named, must be a person its <b>own operator</b> employs &#8212;
/// gate times are read down a phone line at that gate, and a name filed under some other company's roster is
/// somebody nobody here could call.</item>
/// </list>
/// </remarks>
public sealed class TerminalService
{
    /// <summary>
    /// The time zones a terminal may be in, by one large city each, so the form offers a fixed set rather
    /// than whatever a clerk can type.
    /// </summary>
    public static IReadOnlyList<string> TimeZones { get; } = ["America/New_York", "America/Chicago",
        "America/Denver", "America/Phoenix", "America/Los_Angeles", "America/Anchorage", "Pacific/Honolulu", "UTC"];


private IPlaceStore? places;
    private IContactDirectory? contacts;
    private ILineTerminalStore? links;
    private ITerminalCatalogue? catalogue;
    private ILocodeDirectory? locodes;
    private readonly ITerminalStore _terminals;
    private readonly IOrganizationDirectory _organizations;

    /// <summary>Why a name is not on file &#8212; a terminal with no name cannot be told apart from any other.</summary>
    public const string NameRequired = "A terminal needs its name before it can be saved.";

    /// <summary>Why an operator has not been chosen.</summary>
    public const string OperatorRequired = "Pick the organization that operates this terminal.";

    /// <summary>Why the operator names an organization this company does not keep &#8212; Accounting's is the list.</summary>
    public const string OperatorUnknown = "That organization is not in Accounting, so it cannot operate a terminal.";

    /// <summary>Why the gate contact is someone else's employee &#8212; see <see cref="TerminalService"/>.</summary>
    public const string GateContactNotTheOperators = "The gate contact must be one of the operating organization's people.";

    /// <summary>Why no time zone has been chosen &#8212; its windows and last free days are read in it.</summary>
    public const string TimeZoneRequired = "Pick the terminal's time zone. Its windows and last free days are read in it.";

    /// <summary>Why the port is not a seaport this company has met &#8212; see <see cref="TerminalService"/>.</summary>
    public const string PortNotInList = "Only seaports in your list can be a terminal's port.";

    /// <summary>Wires the service over every store it reads and writes.</summary>
    /// <remarks>
    /// <paramref name="places"/>, <paramref name="contacts"/> and <paramref name="links"/> may be omitted
    /// &#8212; a deployment (or a test) that predates the data they cover still saves a terminal; the
    /// cross-references then go unchecked until that store is wired.
    /// </remarks>
    public TerminalService(ITerminalStore terminals, IOrganizationDirectory organizations,
        IPlaceStore? places = null, IContactDirectory? contacts = null, ILineTerminalStore? links = null,
        ITerminalCatalogue? catalogue = null, ILocodeDirectory? locodes = null)
    {
        this.places = places;
        this.contacts = contacts;
        this.links = links;
        this.catalogue = catalogue;
        this.locodes = locodes;
        // Only the terminal and organisation stores are required. Every other store may be null,
        // and each method falls back to empty results or skipped checks.
        _terminals = terminals ?? throw new ArgumentNullException(nameof(terminals));
        _organizations = organizations ?? throw new ArgumentNullException(nameof(organizations));
    }

    /// <summary>Every terminal on file, with its operator's name resolved.</summary>
    /// <remarks>
    /// The name is a snapshot on the record, but a clerk reads who runs a terminal far more often than they
    /// change that &#8212; and a link this company operates is read against Accounting's record rather than
    /// against its own copy, so the two could otherwise disagree.
    /// </remarks>
    public async Task<IReadOnlyList<TerminalRow>> ListAsync(CancellationToken ct = default)
    {
        var all = await _terminals.ListAsync(ct).ConfigureAwait(false);
        // With no link store, every terminal simply lists no calling lines.
        var allLinks = links is null ? Array.Empty<LineTerminal>() : await links.ListAsync(ct).ConfigureAwait(false);
        // Line organisations are fetched together with operators, so one ByIdsAsync call can name
        // both. Empty ids are dropped first so the lookup never asks for a blank id.
        var operatorIds = all.Select(t => t.OperatorOrganizationId)
            .Concat(allLinks.Select(k => k.LineOrganizationId))
            .Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        var operators = (await _organizations.ByIdsAsync(operatorIds, ct).ConfigureAwait(false))
            .ToDictionary(o => o.Id, StringComparer.Ordinal);
        var ports = places is null
            ? new Dictionary<string, Place>(StringComparer.Ordinal)
            : (await places.ListAsync(ct).ConfigureAwait(false)).ToDictionary(p => p.Locode, StringComparer.Ordinal);

        // One read per distinct gate contact, for the contact as it stands now.
        var gateContacts = new Dictionary<string, ContactSummary>(StringComparer.Ordinal);
        if (contacts is not null)
        {
            var gateIds = all.Select(t => t.GateContactId).Where(id => id.Length > 0).Distinct(StringComparer.Ordinal);
            foreach (var id in gateIds)
            {
                var gate = await contacts.ByIdAsync(id, ct).ConfigureAwait(false);
                // A contact id the directory no longer knows is left out of the dictionary. That
                // row's GateContact then comes out null, not stale.
                if (gate is not null) gateContacts[id] = gate.Contact;
            }
        }

        List<TerminalRow> rows = [];
        rows.AddRange(all.Select(t => new TerminalRow(
            t,
            operators.GetValueOrDefault(t.OperatorOrganizationId),
            Port: t.PortLocode.Length == 0 ? null : ports.GetValueOrDefault(Place.NormaliseLocode(t.PortLocode)),
            // The other terminals the same operator runs.
            AlsoOperates: all.Where(o => o.Id != t.Id && o.OperatorOrganizationId == t.OperatorOrganizationId)
                .Select(o => o.Name).ToList(),
            GateContact: gateContacts.GetValueOrDefault(t.GateContactId),
            // The lines that call here, by their recorded organisation id — resolved to a current name
            // through Accounting, so renaming the company updates the label on every existing call.
            LinesCalling: allLinks.Where(k => k.TerminalId == t.Id)
                .Select(k => operators.TryGetValue(k.LineOrganizationId, out var her) ? her.Name : k.LineOrganizationId).ToList(),
            Calls: allLinks.Where(k => k.TerminalId == t.Id)
                .Select(k => new LineCall(
                    operators.TryGetValue(k.LineOrganizationId, out var her)
                        ? her.TradingName ?? her.Name : k.LineOrganizationId,
                    k.Services, k.Empties, k.FreeTime)).ToList())));
        return rows;
    }

    /// <summary>Adds a terminal, after checking it names someone this company operates.</summary>
    public async Task<TerminalSaved> SaveAsync(Terminal terminal, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        var name = terminal.Name.Trim();
        if (name.Length == 0) return new TerminalSaved(null, NameRequired);

        var operatorId = terminal.OperatorOrganizationId.Trim();
        if (operatorId.Length == 0) return new TerminalSaved(null, OperatorRequired);
        // An operator id that is not empty but unknown to the directory is refused. Only ids that
        // resolve to an organisation are stored.
        if (await _organizations.ByIdAsync(operatorId, ct).ConfigureAwait(false) is null)
            return new TerminalSaved(null, OperatorUnknown);

        // The port, if one is named, must be a seaport already on file &#8212; the route into a terminal is
        // measured to the port, and a code this company has never heard of is a route nobody can read.
        var port = Place.NormaliseLocode(terminal.PortLocode);
        Place? portPlace = null;
        // With no places store wired, any port code passes unchecked, and no port zone is
        // available for the fallback below.
        if (port.Length > 0 && places is not null)
        {
            // The port must exist and be a seaport. A place on file under any other kind is
            // refused the same way as an unknown code.
            portPlace = await places.GetAsync(port, ct).ConfigureAwait(false);
            if (portPlace is null || portPlace.Kind != PlaceKind.Seaport)
                return new TerminalSaved(null, PortNotInList);
        }

        // The gate contact, if one is named, must be a person its own operator employs &#8212; gate times
        // are read down a phone line at that gate.
        var gateContact = terminal.GateContactId.Trim();
        if (gateContact.Length > 0)
        {
            var roster = contacts is null
                ? Array.Empty<ContactRecord>()
                : await contacts.ForOrganizationAsync(operatorId, ct).ConfigureAwait(false);
            // When no contact directory is wired, the roster is empty. Any named gate contact is
            // then refused, not waved through, while an empty gate contact still passes.
            if (!roster.Any(p => p.Contact.Id == gateContact))
                return new TerminalSaved(null, GateContactNotTheOperators);
        }

        // The time zone must be one of the few this form offers &#8212; a free-text value is a gate's
        // opening hour read against nothing. Left empty, it falls back to the zone its port is recorded in,
        // when that is one of them; a terminal whose zone cannot be worked out is refused.
        var timeZone = terminal.TimeZone.Trim();
        // Only an empty zone falls back to the port's. This happens only when a port was looked up
        // above, which needs the places store, and only when the port's zone is one of TimeZones.
        // A zone the clerk typed is never replaced, even when it is not on the list.
        if (timeZone.Length == 0 && portPlace?.TimeZone is { Length: > 0 } portZone
            && TimeZones.Contains(portPlace.TimeZone))
            timeZone = portPlace.TimeZone;
        // This also catches a zone left empty with no usable port zone. An empty string is not
        // among TimeZones, so the terminal is refused.
        if (!TimeZones.Contains(timeZone))
            return new TerminalSaved(null, TimeZoneRequired);

        // What is saved is the trimmed and normalised form of each checked field, and Firms is
        // upper-cased. Two saves differing only in spacing or case therefore store the same
        // values.
        var saved = await _terminals.SaveAsync(terminal with
        {
            Name = name,
            OperatorOrganizationId = operatorId,
            Firms = terminal.Firms.Trim().ToUpperInvariant(),
            PortLocode = port,
            GateContactId = gateContact,
            TimeZone = timeZone,
        }, ct).ConfigureAwait(false);
        return new TerminalSaved(saved);
    }

    /// <summary>
    /// Takes a terminal off file, together with the line-against-terminal links that name it.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        // Null, empty or whitespace ids throw rather than deleting nothing.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // The line-against-terminal links go first, so taking the terminal down does not leave rows
        // pointing at nothing.
        if (links is not null) await links.DeleteForTerminalAsync(id, ct).ConfigureAwait(false);
        await _terminals.DeleteAsync(id, ct).ConfigureAwait(false);
    }

    /// <summary>Whether the organization operates any terminal on file.</summary>
    public async Task<bool> HoldsTerminalOperatorAsync(string organizationId, CancellationToken ct = default)
    {
        // A blank id answers false instead of throwing, so callers can pass an unset field.
        if (string.IsNullOrWhiteSpace(organizationId)) return false;
        var all = await _terminals.ListAsync(ct).ConfigureAwait(false);
        // The comparison is exact and ordinal. An id that differs in case or spacing from the
        // stored one does not match.
        return all.Any(t => string.Equals(t.OperatorOrganizationId, organizationId, StringComparison.Ordinal));
    }

    /// <summary>
    /// The organizations a terminal can be operated by, those already operating a terminal first, then by name.
    /// </summary>
    public async Task<IReadOnlyList<OrganizationSummary>> OperatorChoicesAsync(CancellationToken ct = default)
    {
        var all = await _organizations.AllAsync(ct).ConfigureAwait(false);
        var terminals = await _terminals.ListAsync(ct).ConfigureAwait(false);
        var operating = terminals.Select(t => t.OperatorOrganizationId).ToHashSet(StringComparer.Ordinal);
        // Organisations already operating a terminal sort first (key 0 before 1). Within each
        // group they sort by name, ignoring case.
        return all.OrderBy(o => operating.Contains(o.Id) ? 0 : 1)
            .ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The people who work for the named operator, so a terminal's gate contact can be chosen from them
    /// &#8212; and only them, which is how the one check in this service becomes impossible to break from
    /// the form. Archived people are left out.
    /// </summary>
    /// <remarks>
    /// The third element is the role on that one affiliation &#8212; the label a clerk needs to tell a
    /// gate's counterpart apart from every other person the roster files under the same employer. An empty
    /// role is a person with no recorded role at that operator.
    /// </remarks>
    public async Task<IReadOnlyList<(string Id, string Name, string Role)>> GateContactChoicesAsync(
        string operatorOrganizationId, CancellationToken ct = default)
    {
        // With no contact directory, or no operator chosen yet, the form gets an empty list rather
        // than an error.
        if (contacts is null || string.IsNullOrWhiteSpace(operatorOrganizationId))
            return Array.Empty<(string, string, string)>();
        var roster = await contacts.ForOrganizationAsync(operatorOrganizationId, ct).ConfigureAwait(false);
        // Archived people are filtered out here only. SaveAsync's own roster check does not skip
        // them.
        return roster.Where(p => !p.Contact.IsArchived)
            .Select(p => (p.Contact.Id, p.Contact.Name,
                Role: p.ActsFor.FirstOrDefault(a => a.OrganizationId == operatorOrganizationId)?.Role ?? ""))
            .ToList();
    }

    /// <summary>
    /// The gate contact's phone, read fresh from the contact rather than the terminal's own copy of the
    /// name &#8212; one fact, one place, so a number edited on the person's own page does not need saving
    /// again on every terminal that names them. Empty when nobody is named.
    /// </summary>
    public async Task<string> GatePhoneAsync(string? gateContactId, CancellationToken ct = default)
    {
        // A contact id that is not on file gives an empty phone, the same as no contact.
        if (contacts is null || string.IsNullOrWhiteSpace(gateContactId)) return "";
        var record = await contacts.ByIdAsync(gateContactId, ct).ConfigureAwait(false);
        return record?.Contact.Phone ?? "";
    }

    /// <summary>Seaports on file &#8212; the only codes a terminal may name as its port.</summary>
    public async Task<IReadOnlyList<Place>> PortChoicesAsync(CancellationToken ct = default) =>
        places is null ? [] : [.. (await places.ListAsync(ct).ConfigureAwait(false))
            .Where(p => p.Kind == PlaceKind.Seaport)];

    /// <summary>
    /// The catalogue, filtered and paged, with each row marked whether it is already on file and whether
    /// its port is a seaport on the list. Also returns the number of terminals on file.
    /// </summary>
    public async Task<(IReadOnlyList<CatalogueTerminalRow> Rows, long Total, int TerminalsTotal)> CatalogueAsync(
        string? text, CataloguePorts ports, int skip, int take, CancellationToken ct = default)
    {
        // With no catalogue wired, the page is empty and both totals are zero.
        if (catalogue is null) return (Array.Empty<CatalogueTerminalRow>(), 0, 0);
        // The seaport set is built even when no port filter is asked for, because every row is
        // still marked against it below.
        var seaports = (await PortChoicesAsync(ct).ConfigureAwait(false)).Select(p => p.Locode).ToHashSet(StringComparer.Ordinal);
        // A null set means no port filter. Only CataloguePorts.InYourList narrows the page to codes
        // already on file as seaports.
        var page = await catalogue.ListAsync(text, ports == CataloguePorts.InYourList ? seaports : null, skip, take, ct)
            .ConfigureAwait(false);
        var allTerminals = await _terminals.ListAsync(ct).ConfigureAwait(false);
        // Terminals added by hand have an empty catalogue id and are not counted as held.
        var held = allTerminals.Select(t => t.CatalogueId).Where(id => id.Length > 0).ToHashSet(StringComparer.Ordinal);
        List<CatalogueTerminalRow> rows = [];
        // The third value is true when the entry's code is not a seaport on file. That includes
        // ports the places list has never seen and ports filed under another kind.
        rows.AddRange(page.Entries.Select(e => new CatalogueTerminalRow(e, held.Contains(e.Id), !seaports.Contains(e.Locode))));
        return (rows, page.Total, allTerminals.Count);
    }

    /// <summary>
    /// Adds catalogue terminals as terminals, each identified by its catalogue id. A row already on file is
    /// skipped, so each is added exactly once. A port not yet on file is put on the places list from the
    /// code directory.
    /// </summary>
    public async Task<IReadOnlyList<Terminal>> AddFromCatalogueAsync(IEnumerable<CatalogueTerminal> picks,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(picks);
        var held = await CatalogueIdsAsync(ct).ConfigureAwait(false);
        List<Terminal> added = [];
        foreach (var entry in picks)
        {
            // Add returns false both for catalogue ids already on file and for a second copy of
            // the same id within picks. Either way the entry is skipped, so one call never saves
            // the same catalogue row twice.
            if (!held.Add(entry.Id)) continue;
            // A terminal catalogued ahead of its port gets that port onto the list too.
            var zone = "";
            if (places is not null)
            {
                var port = await places.GetAsync(entry.Locode, ct).ConfigureAwait(false);
                if (port is null)
                {
                    var entryFromDirectory = locodes is null ? null : await locodes.FindAsync(entry.Locode, ct).ConfigureAwait(false);
                    // A port added this way is filed as PlaceKind.Unknown, not Seaport. It will
                    // not appear in PortChoicesAsync, and SaveAsync would refuse it as a
                    // terminal's port until someone reclassifies it. When the code directory has
                    // no country, the first two characters of the code are used, for example
                    // "USNYC" gives "US".
                    await places.SaveAsync(new Place(entry.Locode, entryFromDirectory?.Name ?? entry.Locode,
                        PlaceKind.Unknown, "", entryFromDirectory?.Country ?? (entry.Locode.Length >= 2 ? entry.Locode[..2] : ""), ""), ct).ConfigureAwait(false);
                }
                else zone = port.TimeZone;
            }
            // This save bypasses SaveAsync's checks. The terminal is filed with no operator, no
            // gate contact and an empty id for the store to fill. Its zone is empty whenever the
            // port was new or had none, so StillMissing will list operator and time zone.
            added.Add(await _terminals.SaveAsync(new Terminal("", entry.Name, "", "", TerminalKind.Marine, entry.Locode,
                "", "", "", null, "", zone, entry.Id, entry.Code, entry.Address, entry.Latitude, entry.Longitude), ct).ConfigureAwait(false));
        }
        return added;
    }

    private async Task<HashSet<string>> CatalogueIdsAsync(CancellationToken ct) =>
        (await _terminals.ListAsync(ct).ConfigureAwait(false))
            .Select(t => t.CatalogueId).Where(id => id.Length > 0).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// What about the terminal is still not on file &#8212; the named gaps a detail page leads with.
    /// Pure, so the page and its tests read the rule's output, never re-derive it.
    /// </summary>
    public static IReadOnlyList<string> StillMissing(Terminal terminal)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        List<string> gaps = [];
        // Lengths are tested as stored, without trimming. Values that went through SaveAsync are
        // already trimmed.
        if (terminal.OperatorOrganizationId.Length == 0) gaps.Add("operator");
        if (terminal.TimeZone.Length == 0) gaps.Add("time zone");
        if (terminal.Gate.Length == 0) gaps.Add("gate hours");
        return gaps;
    }
}
