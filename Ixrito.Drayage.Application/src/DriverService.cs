
namespace Ixrito.Drayage.Application;

/// <summary>The drivers behind the drivers screen. What a driver is,
/// which organization he speaks for, and what he carries live here. The
/// organization's name, address, and who speaks for it live in Accounting,
/// and this service reads that through its directory but never edits it.
/// Creating an organization the driver needs, and marking a subcontracted
/// driver's organization as a vendor, are the only things it asks
/// Accounting to do.</summary>
public sealed class DriverService
{
    private readonly IDriverStore _drivers;
    private readonly IOrganizationDirectory _organizations;
    private readonly ITripStore? _trips;
    private readonly IPlaceStore? _places;
    private readonly TimeProvider _clock;
    private readonly IOrganizationRegistrar? _registrar;
    private readonly IContactDirectory? _contacts;

    public const string OrganizationRequired = "Pick the driver’s organization, or add one by name, before the driver can be saved.";
    public const string OrganizationUnknown = "That organization is not in Accounting.";
    public const string AlreadyADriver = "That organization is already a driver.";
    public const string CapInvalid = "Trips a day is a whole number of one or more, or blank.";
    public const string InsuranceExpiryRequired = "A subcontracted driver needs the date its insurance expires.";
    public const string ContactNotTheDrivers = "The contact must be one of the driver’s organization’s people.";
    public const string CreatedButNotSaved = "The organization was created in Accounting, but the driver was not saved. Save again to finish.";

    public DriverService(
        IDriverStore drivers,
        IOrganizationDirectory organizations,
        ITripStore? trips = null,
        IPlaceStore? places = null,
        TimeProvider? clock = null,
        IOrganizationRegistrar? registrar = null,
        IContactDirectory? contacts = null)
    {
        _drivers = drivers;
        _organizations = organizations;
        _trips = trips;
        _places = places;
        _registrar = registrar;
        _contacts = contacts;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>What the new-organization form opens with in the name box:
    /// the driver's first and last name, trimmed and joined with a space.
    /// Empty when neither is filled in; just the one name when only one
    /// is.</summary>
    public static string PrefillName(string first, string last) =>
        (first.Trim() + " " + last.Trim()).Trim();

    /// <summary>Why a driver that still carries that many trips may not be
    /// deleted, in the words the view's status line carries; the service's
    /// own delete check uses the same wording.</summary>
    public static string TripsNameIt(int n) =>
        $"{n} {(n == 1 ? "trip names" : "trips name")} this driver. A driver on a trip cannot be deleted.";


    /// <summary>Today, in the local time of the service's clock.</summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    // ------------------------------------------------------------------ read

    /// <summary>Every driver, as the list shows him: his organization
    /// record, his domicile's name when his domicile is a known place (his
    /// locode otherwise), his trips in date and start order, the minutes of
    /// driving he has left today, his contact, whether a subcontracted
    /// driver's insurance has expired, and whether he is off duty today.
    /// Sorted by registered name.</summary>
    public async Task<IReadOnlyList<DriverRow>> ListAsync(CancellationToken ct = default)
    {
        var all = await _drivers.ListAsync(ct).ConfigureAwait(false);
        // Organizations are fetched in one batch by the drivers' identifiers; a driver whose
        // organization is not returned gets a null organization in his row.
        var bases = (await _organizations.ByIdsAsync([.. all.Select(d => d.OrganizationId)], ct).ConfigureAwait(false))
            .ToDictionary(o => o.Id, StringComparer.Ordinal);
        var allTrips = _trips is null ? (IReadOnlyList<Trip>)[] : await _trips.ListAsync(ct).ConfigureAwait(false);
        var placeNames = _places is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : (await _places.ListAsync(ct).ConfigureAwait(false)).ToDictionary(p => p.Locode, p => p.Name, StringComparer.Ordinal);
        var today = Today;
        var people = new Dictionary<string, ContactSummary>(StringComparer.Ordinal);
        // One directory call per driver with a contact; an identifier the directory no longer
        // knows leaves the contact cell empty.
        if (_contacts is not null)
            foreach (var d in all.Where(d => d.ContactId.Length > 0))
            {
                var person = await _contacts.ByIdAsync(d.ContactId, ct).ConfigureAwait(false);
                if (person is not null) people[d.ContactId] = person.Contact;
            }
        var rows = new List<DriverRow>();
        rows.AddRange(all.Select(d =>
            {
                // Trips match on the driver's organization identifier. Undated trips sort last and
                // trips with no start sort first within their date.
                var trips = allTrips.Where(t => t.DriverId == d.OrganizationId)
                    .OrderBy(t => t.Date ?? DateOnly.MaxValue)
                    .ThenBy(t => t.Start ?? TimeOnly.MinValue)
                    .ToList();
                return new DriverRow(
                    d, bases.GetValueOrDefault(d.OrganizationId),
                    d.DomicileLocode.Length == 0 ? "" : placeNames.GetValueOrDefault(d.DomicileLocode, d.DomicileLocode),
                    trips, MinutesLeft(trips, today),
                    people.GetValueOrDefault(d.ContactId),
                    d.Subcontracted && d.InsuranceExpiry is { } expiry && expiry < today,
                    d.OffDutyOn == today);
            })
            .OrderBy(r => r.RegisteredName, StringComparer.CurrentCultureIgnoreCase));
        return [.. rows];
    }

    /// <summary>How many minutes of the driving day are left after the
    /// given day's trips: the driving limit less the lengths of the trips
    /// on that date with both a start and a later end, never below
    /// zero.</summary>
    public static int MinutesLeft(IEnumerable<Trip> driversTrips, DateOnly today)
    {
        // Trips with a missing start or end, or an end not after the start, count zero; a trip
        // crossing midnight therefore counts nothing. For example 08:00–12:30 and 13:00–15:00 use
        // 270 + 120 = 390 minutes, leaving 660 − 390 = 270.
        var run = driversTrips.Where(t => t.Date == today && t.Start is { } && t.End is { } && t.End > t.Start)
            .Sum(t => (int)(t.End!.Value - t.Start!.Value).TotalMinutes);
        // Clamped at zero so the Hours Left cell never shows a negative time when trips overrun
        // the limit.
        return Math.Max(0, DrivingLimitMinutes - run);
    }

    /// <summary>The minutes of driving a driver has in a day.</summary>
    public const int DrivingLimitMinutes = 660;

    /// <summary>The Hours Left cell's words once <see cref="DriverRow.OffToday"/>
    /// is set.</summary>
    public const string OffTodayHours = "off today";

    /// <summary>A driver's remaining minutes as the Hours Left column shows
    /// them: hours, then minutes zero-padded to two digits.</summary>
    public static string HoursLeft(int minutes) =>
        $"{minutes / 60}h {(minutes % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture)}m left";

    /// <summary>The Hours Left column for a row: "off today" for a driver
    /// off duty today, his remaining minutes otherwise.</summary>
    public static string HoursLeft(DriverRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        return row.OffToday ? OffTodayHours : HoursLeft(row.MinutesLeft);
    }

    /// <summary>Why the row's driver may not be deleted, or null when no
    /// trip names him.</summary>
    public static string? DeleteRefusal(DriverRow row) =>
        row.Trips.Count > 0 ? TripsNameIt(row.Trips.Count) : null;

    /// <summary>Removes the driver and returns null, or returns the refusal
    /// when trips still name him. The trips are read afresh, so a trip
    /// written since the screen last loaded still refuses the delete.</summary>
    public async Task<string?> DeleteAsync(string organizationId, CancellationToken ct = default)
    {
        // Read from the trip store now rather than from the row, so a trip added after the list
        // was loaded still blocks the delete. With no trip store every delete goes through.
        var trips = _trips is null
            ? 0
            : (await _trips.ListAsync(ct).ConfigureAwait(false)).Count(t => t.DriverId == organizationId);
        if (trips > 0) return TripsNameIt(trips);
        await _drivers.DeleteAsync(organizationId, ct).ConfigureAwait(false);
        return null;
    }

    // ------------------------------------------------------------------ edit

    /// <summary>Flips the off-duty flag for today and hands back the saved
    /// driver, or null when there is no such driver. Every other field is
    /// the one the driver already carries.</summary>
    public async Task<DrayageDriver?> ToggleOffTodayAsync(string organizationId, CancellationToken ct = default)
    {
        var driver = await _drivers.GetAsync(organizationId, ct).ConfigureAwait(false);
        if (driver is null) return null;
        var saved = driver with
        {
            OffDutyOn = driver.OffDutyOn == Today ? null : Today,
            ChangedAt = _clock.GetUtcNow(),
        };
        await _drivers.SaveAsync(saved, create: false, ct).ConfigureAwait(false);
        return saved;
    }

    /// <summary>Saves the driver as the form stands. The form either names
    /// an existing organization, which must be in Accounting and, for a new
    /// driver, not already a driver, or gives a name for a new one, which is
    /// created first through the registrar. Once an organization has been
    /// created, the rest of the save is not cancelled, and a failure is
    /// reported as "created but not saved" so the user can save again. A
    /// contact must be one of the organization's current people, and a
    /// subcontracted driver's organization is made a vendor.</summary>
    public async Task<DriverSaved> SaveAsync(DriverDraft draft, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);
        int? cap = null;
        var raw = draft.TripsPerDay.Trim();
        // A blank entry leaves the cap null, meaning no limit is stored; anything else must be a
        // whole number of at least 1.
        if (raw.Length > 0)
        {
            // NumberStyles.None refuses signs, spaces, separators and exponents, so "+3", "1,000"
            // and "2.0" fail, while "3" passes; "0" parses but fails the one-or-more rule.
            if (!int.TryParse(raw, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 1)
                return new(null, CapInvalid, null);
            cap = value;
        }
        // Checked before any organization is looked up or created, so a missing expiry never
        // leaves a freshly created organization behind.
        if (draft.Subcontracted && draft.InsuranceExpiry is null)
            return new(null, InsuranceExpiryRequired, null);
        string? created = null;
        string organizationId;
        OrganizationSummary? organization;
        if (draft.OrganizationId is { Length: > 0 } existing)
        {
            organization = await _organizations.ByIdAsync(existing, ct).ConfigureAwait(false);
            if (organization is null) return new(null, OrganizationUnknown, null);
            // Only a new driver is refused here; an edit of an existing driver names his own
            // organization, which is of course already a driver.
            if (draft.IsNew && await _drivers.GetAsync(existing, ct).ConfigureAwait(false) is not null)
                return new(null, AlreadyADriver, null);
            organizationId = existing;
        }
        else if (draft.NewOrganizationName?.Trim() is { Length: > 0 } name &&
                 _registrar is not null)
        {
            organization = await _registrar.CreateAsync(name, ct).ConfigureAwait(false);
            organizationId = organization.Id;
            created = organizationId;
        }
        else
            return new(null, OrganizationRequired, null);
        // Once an organization has been created in Accounting, the caller's token is no longer
        // honoured, so a cancel cannot leave a new organization with no driver and no "created but
        // not saved" report; before that, the caller's token is used.
        var rest = created is null ? ct : CancellationToken.None;
        try
        {
            var contact = draft.ContactId.Trim();
            if (contact.Length > 0)
            {
                var people = _contacts is null
                    ? (IReadOnlyList<ContactRecord>)[]
                    : await _contacts.ForOrganizationAsync(organizationId, rest).ConfigureAwait(false);
                // An archived person is refused even when he still belongs to the organization; a
                // contact id with no directory configured is always refused, because the list of
                // people is then empty.
                if (!people.Any(p => p.Contact.Id == contact && !p.Contact.IsArchived))
                    return new(null, ContactNotTheDrivers, created);
            }
            // Only an organization not already a vendor is asked; a refusal from Accounting stops
            // the save and is shown as it stands.
            if (draft.Subcontracted && organization is not null && !organization.IsVendor && _registrar is not null)
            {
                var refusal = (await _registrar.EnableVendorAsync(organizationId, rest).ConfigureAwait(false)).Refusal;
                if (refusal is not null) return new(null, refusal, created);
            }
            var saved = new DrayageDriver(organizationId,
                draft.First.Trim(), draft.Last.Trim(), draft.Cdl.Trim(),
                draft.Twic.Trim(), draft.Endorsements, draft.DomicileLocode,
                cap, draft.Subcontracted, draft.Settlement.Trim(),
                draft.Insurer.Trim(), draft.InsuranceExpiry,
                contact, _clock.GetUtcNow(),
                draft.TradingName.Trim(), null);
            await _drivers.SaveAsync(saved, draft.IsNew, rest).ConfigureAwait(false);
            return new(saved, null, created);
        }
        catch (DriverExistsException)
        {
            return new(null, AlreadyADriver, created);
        }
        catch (Exception) when (created is not null)
        {
            return new(null, CreatedButNotSaved, created);
        }
    }

    /// <summary>The organizations a driver can be saved for: every one that
    /// is not already a driver, plus the one being edited.</summary>
    public async Task<IReadOnlyList<OrganizationSummary>> OrganizationChoicesAsync(
        string? editing = null, CancellationToken ct = default)
    {
        var all = await _organizations.AllAsync(ct).ConfigureAwait(false);
        var taken = (await _drivers.ListAsync(ct).ConfigureAwait(false))
            .Select(d => d.OrganizationId)
            .ToHashSet(StringComparer.Ordinal);
        // The organization being edited stays offered although it is already a driver, so the edit
        // form can still show its own choice.
        return [.. all.Where(o => o.Id == editing || !taken.Contains(o.Id))];
    }

    /// <summary>The organization record, or null when no identifier is
    /// given.</summary>
    public Task<OrganizationSummary?> OrganizationAsync(string? organizationId, CancellationToken ct = default) =>
        string.IsNullOrWhiteSpace(organizationId)
            ? Task.FromResult<OrganizationSummary?>(null)
            : _organizations.ByIdAsync(organizationId, ct);

    /// <summary>The organization's current people a driver's contact can be
    /// picked from, with the role each has for that organization.</summary>
    public async Task<IReadOnlyList<(string ContactId, string Name, string Role)>> ContactChoicesAsync(
        string? organizationId, CancellationToken ct = default)
    {
        if (_contacts is null || string.IsNullOrWhiteSpace(organizationId))
            return [];
        var people = await _contacts.ForOrganizationAsync(organizationId, ct).ConfigureAwait(false);
        return [.. people.Where(p => !p.Contact.IsArchived)
            .Select(p => (p.Contact.Id, p.Contact.Name,
                p.ActsFor.FirstOrDefault(a => a.OrganizationId == organizationId)?.Role ?? ""))];
    }

    /// <summary>The contact, or null when there is no directory or no
    /// identifier.</summary>
    public async Task<ContactSummary?> ContactAsync(string? contactId, CancellationToken ct = default)
    {
        if (_contacts is null || string.IsNullOrWhiteSpace(contactId))
            return null;
        return (await _contacts.ByIdAsync(contactId, ct).ConfigureAwait(false))?.Contact;
    }

    /// <summary>The places a domicile can be picked from, by locode.</summary>
    public async Task<IReadOnlyList<Place>> PlaceChoicesAsync(CancellationToken ct = default)
    {
        if (_places is null)
            return [];
        var places = await _places.ListAsync(ct).ConfigureAwait(false);
        return [.. places.OrderBy(p => p.Locode, StringComparer.Ordinal)];
    }
}
