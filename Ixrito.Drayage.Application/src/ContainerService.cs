namespace Ixrito.Drayage.Application;

/// <summary>One row of the container listings: the container, its line, its consignee and its last free day.</summary>
public sealed record ContainerRow(
    Container Container,
    OrganizationSummary? Line,
    OrganizationSummary? Customer,
    Terminal? Terminal,
    int? LfdDays,
    IReadOnlyList<Order> Orders);

/// <summary>A container save's outcome. Exactly one of Container and Refusal is set.</summary>
public sealed record ContainerSaved(Container? Container, string? Refusal);

/// <summary>
/// The containers worked at the yard. The status is the container's own, and saving a container never raises
/// a per diem.
/// </summary>
public sealed class ContainerService(
    IContainerStore containers,
    IOrganizationDirectory organizations,
    ITerminalStore? terminals = null,
    IOrderStore? orders = null,
    TimeProvider? clock = null,
    IShippingLineStore? lines = null,
    IEquipmentStore? equipment = null,
    IBookingContainerStore? bookingLines = null,
    ILineTerminalStore? lineLinks = null)
{
    /// <summary>The refusal for a container saved without its number. The durable guard against a taken
    /// number is <see cref="ContainerNumTakenException"/>, raised by the store.</summary>
    public const string NumRequired = "A container needs its number before it can be saved — the steamship line owns it, not this app.";

    /// <summary>The refusal for a size that is not one of <see cref="Sizes"/>.</summary>
    public const string SizeUnknown = "Pick the container's size and type.";

    /// <summary>The refusal when a create lands on a number already recorded.</summary>
    public const string NumTaken = "That container is already recorded.";

    /// <summary>The refusal for deleting a container that a booking not yet returned still carries.</summary>
    public const string OnOpenOrder = "The container is on an open order. It cannot be deleted while that order is open.";

    /// <summary>The status is the container's own, not the booking's.</summary>
    public const bool StatusIsTheContainers = true;

    /// <summary>Saving a container does not raise a per diem.</summary>
    public const bool PerDiemIsRaised = false;

    /// <summary>
    /// The sizes, in the order the dropdown offers them. The size and the type are one string.
    /// </summary>
    public static IReadOnlyList<string> Sizes { get; } = ["20GP", "40GP", "40HC", "45HC", "40RH"];

    /// <summary>The container's vocabulary, for the forms' lifecycle pickers.</summary>
    public static IReadOnlyDictionary<ContainerStatus, IReadOnlyList<ContainerStatus>> Moves => Lifecycle.Graph;

    /// <summary>The chassis refusal.</summary>
    public static string NotAChassis(string unit) => $"{unit} is not a chassis in Equipment. Pick the chassis from Equipment.";

    /// <summary>The genset refusal.</summary>
    public static string NotAGenset(string unit) => $"{unit} is not a genset in Equipment. Pick the genset from Equipment.";

    /// <summary>Today, in the clock's local time.</summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>
    /// With no clock injected, the system clock decides Today and every ChangedAt stamp. A test
    /// passes its own TimeProvider to pin both.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>Every container, with the display rows a listing needs. Each container is dated through
    /// ReturnDates.AsOf before its free days are counted.</summary>
    public async Task<IReadOnlyList<ContainerRow>> ListAsync(CancellationToken ct = default)
    {
        // Without a line-terminal store the containers are dated against no links at all, rather
        // than the listing failing.
        var links = lineLinks is null ? [] : await lineLinks.ListAsync(ct).ConfigureAwait(false);
        // Each container is dated before anything else reads it. The free days counted further
        // down depend on the dates ReturnDates.AsOf fills in for today.
        var all = (await containers.ListAsync(ct).ConfigureAwait(false))
            .Select(c => ReturnDates.AsOf(c, links, Today))
            .ToList();
        // The orders and line numbers are read once for the whole listing. Each container then
        // filters them in memory instead of querying once per row.
        var orderList = orders is null ? [] : await orders.ListAsync(ct).ConfigureAwait(false);
        var lineNumbers = await LineNumbersAsync(ct).ConfigureAwait(false);
        // Keyed ordinally by Num. Two containers recorded under the same number would make
        // ToDictionary throw here.
        var consignees = all.ToDictionary(c => c.Num, c => ConsigneeOf(c,
            orderList.Where(o => Carries(o, c.Num, lineNumbers))), StringComparer.Ordinal);
        // Blank ids are dropped and duplicates merged, so the directory gets one batch with each
        // organization only once. A line that is also a consignee is asked for a single time.
        var ids = all.Select(c => c.SteamshipLineOrganizationId)
            .Concat(consignees.Values).Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // The directory's ids must be unique, or ToDictionary throws. A row whose id the directory
        // does not return shows no line or consignee, and it does not fail.
        var orgs = (await organizations.ByIdsAsync(ids, ct).ConfigureAwait(false))
            .ToDictionary(o => o.Id, StringComparer.Ordinal);
        var terminalList = terminals is null ? [] : await terminals.ListAsync(ct).ConfigureAwait(false);
        // Captured once so every row counts its free days against the same day. Otherwise a
        // listing running past midnight could count some rows against the next day.
        var today = Today;
        return [.. all.Select(c =>
            new ContainerRow(c,
                orgs.GetValueOrDefault(c.SteamshipLineOrganizationId),
                orgs.GetValueOrDefault(consignees[c.Num]),
                terminalList.FirstOrDefault(t => t.Id == c.TerminalId),
                c.LfdDays(today),
                [..orderList.Where(o => Carries(o, c.Num, lineNumbers))]))];
    }

    /// <inheritdoc cref="ConsigneeOf(Container, IEnumerable{Order})"/>
    public async Task<string> ConsigneeOfAsync(Container box, CancellationToken ct = default)
    {
        // A null box fails here, before any store is read.
        ArgumentNullException.ThrowIfNull(box);
        var lineNumbers = await LineNumbersAsync(ct).ConfigureAwait(false);
        var carrying = orders is null
            ? (IEnumerable<Order>)[]
            : (await orders.ListAsync(ct).ConfigureAwait(false)).Where(o => Carries(o, box.Num, lineNumbers));
        return ConsigneeOf(box, carrying);
    }

    /// <summary>Whether the container is on this order: one of the order's lines names it. A line's number
    /// matches once normalised, so the dashes it is shown with don't matter.</summary>
    public static bool Carries(Order order, string num, IReadOnlyDictionary<string, string> lineNumbers) =>
        order.LineIds.Any(id => lineNumbers.TryGetValue(id, out var n) && n.Length > 0 && Container.Normalise(n) == num);

    /// <summary>The booking's consignee: the consignee role on the first carrying order, else that order's own
    /// customer; with no carrying order, the container's own customer.</summary>
    public static string ConsigneeOf(Container box, IEnumerable<Order> carrying) =>
        carrying.FirstOrDefault() is not { } order
            ? box.CustomerOrganizationId
            : order.PartyList.FirstOrDefault(p => p.Role == "consignee" && p.OrganizationId.Length > 0)?.OrganizationId
                ?? order.CustomerOrganizationId;

    /// <summary>Every booking line's container number, keyed by the line's id; empty without a booking line
    /// store.</summary>
    private async Task<IReadOnlyDictionary<string, string>> LineNumbersAsync(CancellationToken ct) =>
        bookingLines is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : (await bookingLines.ListAsync(ct).ConfigureAwait(false)).ToDictionary(l => l.Id, l => l.Number, StringComparer.Ordinal);

    /// <summary>The refusal that saves nothing, or null when the container may be saved: a container needs its
    /// number, and its size must be one of <see cref="Sizes"/>.</summary>
    public static string? SaveRefusal(Container container) =>
        Container.Normalise(container.Num).Length == 0 ? NumRequired
        : !Sizes.Contains(container.Size) ? SizeUnknown
        : null;

    /// <summary>
    /// Adds a container or writes an existing one's own fields. Leaves its stopped dates alone and does not
    /// raise a per diem.
    /// <paramref name="create"/> is the two buttons: save writes, add-new refuses a number already recorded.
    /// </summary>
    public async Task<ContainerSaved> SaveAsync(Container container, bool create, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(container);
        if (SaveRefusal(container) is { } refusal)
        {
            return new ContainerSaved(null, refusal);
        }

        if (await UnitRefusalAsync(container, ct).ConfigureAwait(false) is { } unit)
        {
            return new ContainerSaved(null, unit);
        }

        // The number is stored normalised because the lookups, deletes and Carries all compare
        // against the normalised form. A number saved with its dashes would never match a booking
        // line.
        var stored = container with { Num = Container.Normalise(container.Num), Mbl = container.Mbl.Trim(), ChangedAt = _clock.GetUtcNow() };
        try
        {
            // A create that lands on a recorded number makes the store throw. That throw comes
            // back as the NumTaken refusal, not as an exception to the caller.
            await containers.SaveAsync(stored, create, ct).ConfigureAwait(false);
        }
        catch (ContainerNumTakenException)
        {
            return new ContainerSaved(null, NumTaken);
        }
        return new ContainerSaved(stored, null);
    }

    /// <summary>The refusal when the named chassis or genset is not that kind of unit in Equipment, or null.</summary>
    private async Task<string?> UnitRefusalAsync(Container container, CancellationToken ct)
    {
        if (equipment is null)
        {
            return null;
        }

        // The chassis and genset are looked up by their normalised numbers. A blank field skips
        // its lookup entirely.
        var chassisNum = Container.Normalise(container.Chassis);
        // Both a unit missing from Equipment and a unit of another kind refuse. The chassis is
        // checked before the genset, so only the first refusal is reported.
        if (chassisNum.Length > 0 && await equipment.GetAsync(chassisNum, ct).ConfigureAwait(false) is not { Kind: not "Genset" })
        {
            return NotAChassis(chassisNum);
        }

        var gensetNum = Container.Normalise(container.Genset);
        return gensetNum.Length > 0 && await equipment.GetAsync(gensetNum, ct).ConfigureAwait(false) is not { Kind: "Genset" }
            ? NotAGenset(gensetNum)
            : null;
    }

    /// <summary>Moves the container through the lifecycle. Absence is a refusal.</summary>
    public async Task<ContainerSaved> TransitionAsync(string num, ContainerStatus to, CancellationToken ct = default)
    {
        // The refusal quotes the number as typed, while the lookup uses its normalised form.
        if (await containers.GetAsync(Container.Normalise(num), ct).ConfigureAwait(false) is not { } box)
        {
            return new ContainerSaved(null, $"No container {num}.");
        }

        // PersonRefusal is consulted before Apply, so a move it refuses never stamps ChangedAt or
        // writes anything.
        if (Lifecycle.PersonRefusal("A container", box.Status, box.PriorStatus, to) is { } refusal)
        {
            return new ContainerSaved(null, refusal);
        }

        var (status, prior) = Lifecycle.Apply(box.Status, to);
        var moved = box with { Status = status, PriorStatus = prior, ChangedAt = _clock.GetUtcNow() };
        // Saved with create set to false. A container removed between the read and this write is
        // written again rather than refused.
        await containers.SaveAsync(moved, false, ct).ConfigureAwait(false);
        return new ContainerSaved(moved, null);
    }

    /// <summary>The steamship lines, as (organization id, name) — the choices the container form's picker
    /// offers. A line without a directory name shows its SCAC. Empty without a line store.</summary>
    public async Task<IReadOnlyList<(string Id, string Name)>> LineChoicesAsync(CancellationToken ct = default)
    {
        if (lines is null)
        {
            return [];
        }

        var all = await lines.ListAsync(ct).ConfigureAwait(false);
        var names = (await organizations.ByIdsAsync([.. all.Select(l => l.OrganizationId)], ct).ConfigureAwait(false))
            .ToDictionary(o => o.Id, o => o.TradingName ?? o.Name, StringComparer.Ordinal);
        // A line whose organization the directory does not name shows its SCAC, so the picker
        // never offers an empty name.
        return [.. all.Select(l => (l.OrganizationId, names.GetValueOrDefault(l.OrganizationId) ?? l.Scac))];
    }

    /// <summary>Every organization, for the picker that names a booking's customer.</summary>
    public Task<IReadOnlyList<OrganizationSummary>> CustomerChoicesAsync(CancellationToken ct = default) =>
        organizations.AllAsync(ct);

    /// <summary>The equipment of one kind, ordered by number: the gensets when <paramref name="gensets"/> is set,
    /// every other unit otherwise.</summary>
    public async Task<IReadOnlyList<EquipmentUnit>> UnitChoicesAsync(bool gensets, CancellationToken ct = default) =>
        equipment is null
            ? []
            : [..(await equipment.ListAsync(ct).ConfigureAwait(false))
                .Where(u => (u.Kind == "Genset") == gensets).OrderBy(u => u.Num, StringComparer.Ordinal)];

    /// <summary>Every terminal, for the picker that names a container's terminal.</summary>
    public async Task<IReadOnlyList<Terminal>> TerminalChoicesAsync(CancellationToken ct = default) =>
        terminals is null ? [] : await terminals.ListAsync(ct).ConfigureAwait(false);

    /// <summary>The refusal that keeps a container from being deleted, or null when it may go: a returned
    /// container may always go, any other only when no order carries it.</summary>
    public static string? DeleteRefusal(Container box, IEnumerable<Order> carrying) =>
        box.Status != ContainerStatus.Returned && carrying.Any() ? OnOpenOrder : null;

    /// <summary>
    /// Drops the container's record, unless <see cref="DeleteRefusal"/> refuses it; returns the refusal, or
    /// null once deleted. A missing container is handed to the store's delete all the same.
    /// </summary>
    public async Task<string?> DeleteAsync(string num, CancellationToken ct = default)
    {
        var key = Container.Normalise(num);
        var lineNumbers = await LineNumbersAsync(ct).ConfigureAwait(false);
        // The carrying orders are computed before the container is read. A container that is not
        // recorded skips the refusal and goes straight to the store's delete, which treats it as
        // no error.
        var carrying = orders is null ? [] : (await orders.ListAsync(ct).ConfigureAwait(false)).Where(o => Carries(o, key, lineNumbers)).ToList();
        // A returned container may be deleted even when orders still carry it. For any other
        // status, a single carrying order is enough to refuse.
        if (await containers.GetAsync(key, ct).ConfigureAwait(false) is { } box && DeleteRefusal(box, carrying) is { } refusal)
        {
            return refusal;
        }

        await containers.DeleteAsync(key, ct).ConfigureAwait(false);
        return null;
    }
}
