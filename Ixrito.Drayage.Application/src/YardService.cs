using System.Globalization;

namespace Ixrito.Drayage.Application;

/// <summary>The one yard this device is working in.</summary>
public sealed class YardSelection
{
    /// <summary>The yard the yard view last opened, so it opens the same yard again.</summary>
    public string LastOpened { get; set; }
}

/// <summary>
/// <para>A yard's board of block positions, the list of yards, and saving and deleting a yard.</para>
/// <para>Each filled position's tile is resolved against the container record it names: its size, its status,
/// its last free day and how long the unit has been in the yard.</para>
/// </summary>
public sealed class YardService
{
    /// <summary>The one yard this device opens.</summary>
    private readonly YardSelection _selection;
    /// <summary>Save: the yard has no name or no place.</summary>
    public const string NameOrPlaceBlank = "A yard needs its name and its place before it can be saved.";
    /// <summary>Save: the place a yard names must be a place in this device's list.</summary>
    public const string PlaceNotInList = "Only a place in your list can be a yard's place.";
    /// <summary>Save: each block appears once.</summary>
    public const string BlockTwice = "Each block appears once. Pick another letter or remove the row.";
    /// <summary>Save: a block has at least one position.</summary>
    public const string PositionsInvalid = "A block's positions are a whole number of one or more.";
    /// <summary>Save: a block would shrink below a position that holds a unit.</summary>
    public static string BlockHoldsUnits(YardBlock block, int units, int positions) =>
        $"Block {block} holds {units} units. Move them before reducing it to {positions}.";
    /// <summary>Delete: units are still in the yard.</summary>
    public static string YardOccupied(int occupied) =>
        $"{occupied} units are in this yard. Gate them out before deleting it.";
    /// <summary>Board: there is no yard yet.</summary>
    public const string NoYard = "No yard exists yet. A yard is its own record; none is created for you.";
    /// <summary>Board: the message a position with no unit in it carries.</summary>
    public const string OpenPosition = "No unit in this position.";

    readonly IYardStore _yards;
    readonly IYardPositionStore _positions;
    readonly IContainerStore _containers;
    readonly ILineTerminalStore? _links;
    readonly IPlaceStore? _places;
    private readonly TimeProvider _clock;
    /// <summary>Today's date on the device.</summary>
    public DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    public YardService(IYardStore yards, IYardPositionStore positions, IContainerStore containers, ILineTerminalStore? links = null, TimeProvider? clock = null, IPlaceStore? places = null, YardSelection? selection = null)
    {
        _yards = yards; _positions = positions; _containers = containers; _links = links; _places = places; _selection = selection!; _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// <para>Every yard, ordered by its id.</para>
    /// </summary>
    public async Task<IReadOnlyList<Yard>> YardsAsync(CancellationToken ct = default) =>
        [.. (await _yards.ListAsync(ct).ConfigureAwait(false)).OrderBy(y => y.Id, StringComparer.Ordinal)];

    /// <summary>
    /// <para>The board: one yard, its blocks with empty positions up to each block's size, and each position's
    /// holder resolved to its container as of today.</para>
    /// </summary>
    public async Task<YardBoard> BoardAsync(string? yardId = null, CancellationToken ct = default)
    {
        var all = await YardsAsync(ct).ConfigureAwait(false);
        // Choose the yard in this order: the requested id, then the yard last opened on this
        // device, then the first by ordinal id.
        var yard = all.FirstOrDefault(y => y.Id == yardId)
                   ?? all.FirstOrDefault(y => y.Id == _selection?.LastOpened)
                   ?? all.FirstOrDefault();

        // With no yard at all, the board carries the (empty) list, no yard and no blocks, and the
        // last-opened yard is left unchanged.
        if (yard is null) return new YardBoard(all, null, []);

        if (_selection != null) _selection.LastOpened = yard.Id;   // note the yard last opened so the next visit opens it again

        // Keyed by position id within this yard; two stored positions with the same id would make
        // ToDictionary throw.
        var here = (await _positions.ListAsync(ct).ConfigureAwait(false)).Where(p => p.YardId == yard.Id).ToDictionary(p => p.Position, StringComparer.Ordinal);
        IReadOnlyList<LineTerminal> lineLinks = _links is null ? [] : await _links.ListAsync(ct).ConfigureAwait(false);
        var today = Today;
        // Each container is resolved once as of today and looked up by its number; duplicate
        // container numbers would make ToDictionary throw.
        var boxes = (await _containers.ListAsync(ct).ConfigureAwait(false)).ToDictionary(c => c.Num, c => ReturnDates.AsOf(c, lineLinks, today), StringComparer.Ordinal);

        var blocks = new List<YardBlockView>();
        // Every block in the enum is listed, even one the yard gives no positions, so that block
        // shows with no tiles.
        foreach (var block in Enum.GetValues<YardBlock>())
        {
            var tiles = new List<YardTile>();
            // Positions are numbered from 1 up to the block's size, and any position without a
            // stored unit becomes an open tile.
            for (var n = 1; n <= yard.PositionsIn(block); n++)
            {
                var id = Yards.PositionId(block, n);
                tiles.Add(here.TryGetValue(id, out var p) ? Tile(block, p, boxes.GetValueOrDefault(p.UnitNum), today) : new YardTile(id, null, OpenPosition, YardDot.Muted, null, null));
            }
            blocks.Add(new YardBlockView(block, tiles));
        }
        return new YardBoard(all, yard, blocks);
    }

    /// <summary>One filled position's tile — its unit number, its size, its status, how long it has
    /// been there, its LFD when it is today or past, and its dot.</summary>
    public static YardTile Tile(YardBlock block, YardPosition p, Container? box, DateOnly today)
    {
        // Whole days since gate-in: today's local date minus the UTC calendar date of GatedInAt. A
        // unit gated in on the 3rd, viewed on the 6th, shows 3.
        int d = today.DayNumber - DateOnly.FromDateTime(p.GatedInAt.UtcDateTime).DayNumber;

        // A position whose unit has no container record still gets a tile, always with a Pass dot.
        // Its label says whether the unit is equipment or simply unmatched.
        if (box == null) return new YardTile(p.Position, p.UnitNum, p.Kind == YardUnitKind.Equipment ? "equipment" : "no container record", YardDot.Pass, p.GatedInAt, d);

        var lfd = box.LfdDays(today);
        // The LFD shows only when it is today or past. Zero reads "LFD today"; a negative value
        // shows the date with invariant culture, e.g. " · LFD 4 Mar".
        var subtitle = $"{box.Size}" + $" · {Order.Label(box.Status)}" + (lfd == 0 ? " · LFD today" : lfd < 0 ? " · LFD " + box.LastFreeDay!.Value.ToString("d MMM", CultureInfo.InvariantCulture) : "");
        // Order matters. PastReturnBy or Held always gives Fail, whatever the LFD. Otherwise an
        // LFD of today or earlier, or any unit in block B, gives Warn. Everything else is Pass.
        var dot = box.Status is ContainerStatus.PastReturnBy or ContainerStatus.Held ? YardDot.Fail : lfd <= 0 || block == YardBlock.B ? YardDot.Warn : YardDot.Pass;

        return new YardTile(p.Position, box.Num, subtitle, dot, p.GatedInAt, d);
    }

    /// <summary>
    /// <para>Every yard with its place's name and the number of units held in each block.</para>
    /// <para>A yard whose place is not in the list shows its locode instead.</para>
    /// </summary>
    public async Task<IReadOnlyList<YardRow>> ListAsync(CancellationToken ct = default)
    {
        var held = await _positions.ListAsync(ct).ConfigureAwait(false);
        var names = _places is null ? new Dictionary<string, string>(StringComparer.Ordinal) : (await _places.ListAsync(ct).ConfigureAwait(false)).ToDictionary(p => p.Locode, p => p.Name, StringComparer.Ordinal);
        // A position counts toward a block only if its first character parses as a block. A yard
        // whose place is not in the list shows its locode as the name.
        return [.. (await YardsAsync(ct).ConfigureAwait(false)).Select(y => new YardRow(y, names.GetValueOrDefault(y.PlaceLocode, y.PlaceLocode),
            held.Where(p => p.YardId == y.Id && Enum.TryParse<YardBlock>(p.Position[..1], out var b)).GroupBy(p => Enum.Parse<YardBlock>(p.Position[..1]))
                .ToDictionary(g => g.Key, g => g.Count())))];
    }

    /// <summary>
    /// <para>Every place this device knows, for the yard editor's place choice, ordered by locode.</para>
    /// </summary>
    public async Task<IReadOnlyList<Place>> PlaceChoicesAsync(CancellationToken ct = default) =>
        _places is null ? [] : [.. (await _places.ListAsync(ct).ConfigureAwait(false)).OrderBy(p => p.Locode, StringComparer.Ordinal)];

    /// <summary>
    /// <para>Save a yard after checking its name, its place and its blocks.</para>
    /// </summary>
    /// <param name="create">Take a new id from <c>NextReferenceAsync</c>; otherwise replace in place.</param>
    public async Task<(Yard? Yard, string? Error)> SaveAsync(Yard draft, bool create, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(draft);

        // The locode is normalised before the place lookup, so the saved yard and the lookup use
        // the same form.
        var name = draft.Name.Trim(); var locode = Place.NormaliseLocode(draft.PlaceLocode);
        if (name.Length == 0 || locode.Length == 0) return (null, NameOrPlaceBlank);

        if (_places is not null && await _places.GetAsync(locode, ct).ConfigureAwait(false) is null) return (null, PlaceNotInList);
        // The duplicate-block check runs before the size check, so a repeated block reports
        // BlockTwice even if its size is also invalid.
        if (draft.Blocks.GroupBy(b => b.Block).Any(g => g.Count() > 1)) return (null, BlockTwice);
        if (draft.Blocks.Any(b => b.Positions < 1)) return (null, PositionsInvalid);

        // A new yard has no positions yet, so only an existing yard is checked for shrinking.
        if (!create)
        {
            // A block cannot shrink below a position that holds a unit.
            var held = (await _positions.ListAsync(ct).ConfigureAwait(false)).Where(p => p.YardId == draft.Id).ToList();
            foreach (var block in Enum.GetValues<YardBlock>())
            {
                var count = draft.PositionsIn(block);
                var here = held.Where(p => p.Position.StartsWith($"{block}-", StringComparison.Ordinal)).ToList();
                // Position ids look like "A-12"; the number is read from index 2. The message
                // reports every unit in the block, not only those beyond the new size.
                if (here.Any(p => int.TryParse(p.Position.AsSpan(2), out var n) && n > count)) return (null, BlockHoldsUnits(block, here.Count, count));
            }
        }

        // Only a new yard takes a fresh id; an edit keeps the draft's id and replaces the stored
        // yard.
        var id = create ? await _yards.NextReferenceAsync(ct).ConfigureAwait(false) : draft.Id;
        var saved = draft with { Id = id, Name = name, PlaceLocode = locode,
            // Blocks are stored in enum order whatever order the editor sent them.
            Blocks = [.. draft.Blocks.OrderBy(b => b.Block)],
            ChangedAt = _clock.GetUtcNow() };

        await _yards.SaveAsync(saved, ct).ConfigureAwait(false);
        return (saved, null);
    }

    /// <summary>Delete a yard — refused while any unit is in it.</summary>
    public static string? DeleteRefusal(YardRow row) => row.Occupied > 0 ? YardOccupied(row.Occupied) : null;

    public async Task<string?> DeleteAsync(string id, CancellationToken ct = default)
    {
        // The count comes fresh from the position store, not from a YardRow, so a unit gated in
        // since the list was built still blocks the delete.
        var occupied = (await _positions.ListAsync(ct).ConfigureAwait(false)).Count(p => p.YardId == id);
        if (occupied > 0) return YardOccupied(occupied);

        await _yards.DeleteAsync(id, ct).ConfigureAwait(false);
        return null;
    }
}
