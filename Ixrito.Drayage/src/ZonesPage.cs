using Ixrito.Application;
using Ixrito.Markup;
using Ixrito.Drayage.Application;
using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>
/// The zones page, a second thin host over the same singleton
/// <see cref="MainView"/> frame.
/// </summary>
public sealed class ZonesPage : Grid, ICollapseAware
{
    /// <summary>
    /// The action that opens the rates a zone is the destination of.
    /// </summary>
    public const string RatesIntoItCommand = "action-1";

    /// <summary>
    /// What this page is sent when there is no database to read from. Said in the
    /// page, never as a stack trace.
    /// </summary>
    public const string NoStore = "No database is connected, so there are no zones to list.";

    /// <summary>
    /// What the zones page says when Rates into it is asked for from a zone row.
    /// New rate on the Rates page adds one meanwhile.
    /// </summary>
    public const string RatesNotBuilt =
        "A rate into a zone is added on Rates with New rate. Opening the rate editor from a zone is not drawn yet (AB#3223).";

    /// <summary>
    /// The table the single parked code waits on.
    /// </summary>
    public const string NeedsCityPostal = "city_postal (AB#3399)";

    /// <summary>
    /// The ruling that made a drawing contract (D16) and the column the proposal
    /// parks: <c>keep</c>/<c>from</c> and sorting are the host's to call until one
    /// says they are a view fact too.
    /// </summary>
    public const string KeepFromProposed =
        "keep/from and sorting are the contract's proposal (D16), drawn as proposed until it is ruled";

    private readonly ZoneService? _service;

    /// <summary>The dispatcher the page's redraws return to after a read.</summary>
    public FrameDispatcher? Ui { get; set; }

    private sealed class ZoneRecords : IMainViewRecords
    {
        readonly ZonesPage page;
        public ZoneRecords(ZonesPage page) { this.page = page; }

        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        /// <summary>
        /// Counts use the invariant culture, so 1234 reads "1,234" whatever the machine's locale.
        /// </summary>
        static string Count(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        static string Date(System.DateOnly? d) => RecordDates.Of(d);

        /// <inheritdoc />
        public string Cell(object row, string key) => CellOf((ZoneRow)row, key);

        /// <summary>
        /// One cell by key inside zones.view.json.
        /// </summary>
        public static string CellOf(ZoneRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var z = r.Zone;
            return key switch
            {
                "id" => z.Id,
                "name" => z.Name,
                "kind" => KindLabel(z.Kind),
                // The covering codes this zone opened with. The fallback holds none:
                // it is everything else, named.
                "n" or "codes" => z.IsFallback ? "∅" : Count(r.OpenCodes),
                "spans" => z.IsFallback ? "everything unzoned" : "—",
                // How many rates name this zone, counted on the same read as the
                // codes.
                "lanes" => Count(r.Lanes),
                "since" or "created" => Date(z.Created),
                "linked" => z.LinkedPlaceId ?? "—",
                "basis" => z.Basis.Length > 0 ? z.Basis : "—",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in zones.view.json."),
            };
        }

        public bool Matches(object row, string search)
        {
            var r = (ZoneRow)row;
            // A null or blank search matches every row; codes match by prefix, id and name
            // anywhere, all ignoring case.
            var needle = search?.Trim() ?? "";
            return needle.Length == 0
                || r.Zone.Id.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || r.Zone.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || r.Codes.Any(m =>
                    m.PostalCode.StartsWith(needle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// These figures come from the whole listing, not the rows passed in, so a search does not
        /// change them.
        /// </summary>
        public string Derived(string token, IReadOnlyList<object> rows) => token switch
        {
            "heldCodes" => Count(page.Listing.HeldCodes),
            "overlapping" => Count(page.Listing.OverlappingCodes.Count),
            _ => "—",
        };

        public string Pair(object row, MainViewPair pair)
        {
            var r = (ZoneRow)row;
            // A pair with a key is read as that column; only keyless pairs fall back to the Kind
            // label, the two parked fields, or the literal.
            return pair.Key switch
            {
                { } key => CellOf(r, key),
                _ when pair.Label == "Kind" => KindLabel(r.Zone.Kind),
                _ when pair.Label is "Spans" or "Counties" => "—",
                _ => pair.Literal,
            };
        }

        public string Summary(object row)
        {
            var r = (ZoneRow)row;
            if (!r.Zone.IsFallback)
            {
                return $"{Count(r.OpenCodes)} postal codes. {Count(r.Lanes)} lanes name it."
                    + (r.Zone.Basis.Length > 0 ? $" {r.Zone.Basis}." : "");
            }
            // The fallback is not an editable thing; what it is, is said here.
            return "The system’s floor, rank 9 — not a zone anyone edits. Whatever no zone, "
                + "city or county covers resolves here, prices per mile, and lands in the "
                + "unpriced-lane queue as a worklist item.";
        }

        public string? Status(object row) => KindLabel(((ZoneRow)row).Zone.Kind);

        public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>> SectionRows(
            object row,
            MainViewSection section)
        {
            // Only a section whose label starts "Postal codes" has rows; any other section is
            // drawn empty.
            if (section.Label.StartsWith("Postal codes", StringComparison.Ordinal))
            {
                // keep/from are the proposal; the date the assignment began stands
                // in for "since" here.
                return [.. ((ZoneRow)row).Codes.Select(m =>
                    new string[] { m.PostalCode, "—", Date(m.ValidFrom) })];
            }
            return [];
        }

        public string? Refusal(object row, MainViewAction action)
        {
            var r = (ZoneRow)row;
            // Delete is refused from the zone and its lane count before any store work; edit and
            // unknown actions are never refused.
            return action.Name switch
            {
                // The editor is the destination; the verb is the host's.
                "edit" => null,
                "delete" => ZoneService.DeleteRefusal(r.Zone, r.Lanes),
                // No rate editor from a zone row yet.
                RatesIntoItCommand => RatesNotBuilt,
                _ => null,
            };
        }
    }

    public ZonesPage(ZoneService service)
    {
        _service = service;
        View = new MainView(DrayageContracts.View("zones.view.json"), new ZoneRecords(this));

        Bulk = new BulkDelete(View,
            (row, ct) => DeleteAsync((ZoneRow)row, ct),
            task => Working?.Invoke(task));

        // Delete and Edit act only when a row is selected; with no selection the action is
        // ignored.
        View.Frame.ActionInvoked += name =>
        {
            switch (name)
            {
                case "delete" when Selected is { } one:
                    // The delete is handed to Working rather than awaited here, so the handler
                    // never blocks the frame.
                    Working?.Invoke(DeleteAsync(one));
                    break;
                case "edit" when Selected is { } one:
                    RequestEditor(one.Zone);
                    break;
            }
        };
        // New zone opens the one create/edit form with nothing prefilled.
        View.Frame.PrimaryInvoked += () => RequestEditor(null);

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(View, 0, 0, 1, 1);

        // The constructor draws the empty listing at once, so the grid has rows and a message
        // before the first read.
        Show(Listing);
    }

    /// <summary>The shared master-detail page; zones.view.json is content on it.</summary>
    public MainView View { get; }

    /// <summary>The bulk delete over the ticked rows.</summary>
    public BulkDelete Bulk { get; }

    /// <summary>The frame's controls, so the host can wire and test the named regions.</summary>
    public MainViewFrame Frame => View.Frame;

    /// <summary>The grid the records are listed in.</summary>
    public DataGrid Grid => View.List;

    /// <summary>The record the grid's selection is on, or none.</summary>
    public ZoneRow? Selected => View.Selected as ZoneRow;

    /// <summary>
    /// What this refuses, by name: the .view contract's destinations the frame has
    /// no slot for, each with its ticket, plus the page's own rows.
    /// </summary>
    public IReadOnlyList<string> NotDrawn
    {
        get
        {
            var rows = new List<string>();
            rows.AddRange(DrayageContracts.ViewNotDrawn(View.Contract).Select(Named));
            rows.AddRange(PageRows);
            return rows;
        }
    }

    /// <summary>
    /// A row that already carries a ticket or ruling (AB#n or Dn) is kept as it is; otherwise a
    /// glyph row gets its own ticket, a keep/from row gets the proposal note, and any other row is
    /// tied to the city_postal editor. The "from" test is case-sensitive, unlike "keep".
    /// </summary>
    static string Named(string row)
        => System.Text.RegularExpressions.Regex.IsMatch(row, @"AB#\d+|\bD\d+\b")
            ? row
            : row.Contains("glyph", StringComparison.OrdinalIgnoreCase)
                ? $"{row} — AB#3397"
                : row.Contains("keep", StringComparison.OrdinalIgnoreCase) || row.Contains("from", StringComparison.Ordinal)
                    ? $"{row} — {KeepFromProposed}"
                    : $"{row} — AB#3399 (editor, {NeedsCityPostal})";

    /// <summary>
    /// Re-reads the zones and their counts, and redraws.
    /// </summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // With no service the page still lists, from an empty listing, so the grid shows the
        // no-database message instead of failing.
        var listing = _service is null
            ? new ZoneListing([], 0, [])
            : await _service.ListAsync(ct).ConfigureAwait(false);
        // The read may finish off the UI thread, so the listing is set and shown only after
        // switching back to the page's dispatcher.
        await FrameSwitch.SwitchTo(Ui);
        Show(listing);
    }

    /// <summary>Shows a listing the caller already has.</summary>
    public void Show(ZoneListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);

        Listing = listing;
        // The empty message tells "no database" apart from "connected but no zones", so an empty
        // grid never reads as lost data.
        View.List.EmptyMessage = _service is null ? NoStore : "No zone yet.";
        View.Show(listing.Rows.Cast<object>().ToArray());

        if (Frame.PrimaryButton is { } primary)
        {
            // Creating a zone needs a store, so New zone is turned off whenever there is none.
            primary.IsEnabled = _service is not null;
        }
    }

    /// <summary>
    /// The host's one door onto the zone editor's two callers: a list's bottom bar
    /// (no zone, "New zone") and a row's Edit, <paramref name="zone"/> naming it.
    /// </summary>
    public void RequestEditor(Zone? zone)
    {
        // Without a service no editor is asked for, so neither New zone nor Edit opens a form with
        // nothing to save to.
        if (_service is not null)
        {
            EditorRequested?.Invoke(zone);
        }
    }

    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    /// <summary>Raised instead of running when the work would block the thread.</summary>
    public event Action<Task>? Working;

    /// <summary>
    /// Raised with the zone to edit, or none at all for New zone. Opening the
    /// window is the host's, as it is on every record page.
    /// </summary>
    public event Action<Zone?>? EditorRequested;

    /// <summary>
    /// The last delete's refusal, or <c>null</c> when it went through.
    /// </summary>
    public string? Refusal { get; private set; }

    /// <summary>What this page is showing.</summary>
    public ZoneListing Listing { get; private set; } = new([], 0, []);

    /// <summary>
    /// Deletes a zone the refusals did not name, and requeries; one they did
    /// raises no store work.
    /// </summary>
    public async Task DeleteAsync(ZoneRow row, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_service is null)
        {
            return;
        }

        var refusal = await _service.DeleteAsync(row.Zone.Id, ct).ConfigureAwait(false);
        // The refusal and any rule note touch page state and the frame, so they wait until the
        // work is back on the UI dispatcher.
        await FrameSwitch.SwitchTo(Ui);

        Refusal = refusal;
        // A non-null refusal means the store did nothing, so the note is shown and the rows stay.
        if (refusal is not null)
        {
            // One refusal at a time, one place: the frame's own strip.
            Frame.ShowRuleNote(refusal);
            return;
        }

        // Only a delete that went through requeries; a refused one leaves the listing as it was
        // and adds no second read.
        await RequeryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// One cell by key inside zones.view.json; public so a test can walk every
    /// column the .view carries.
    /// </summary>
    public static string Cell(ZoneRow row, string key) => ZoneRecords.CellOf(row, key);

    /// <summary>The Kind cell's word for a row this kind.</summary>
    public static string KindLabel(ZoneKind kind) => kind switch
    {
        ZoneKind.Override => "override",
        ZoneKind.Fallback => "fallback",
        _ => "zone",
    };

    /// <summary>
    /// What the zones page refuses, by name, past the bound grid, the rule tabs and
    /// the choice set.
    /// </summary>
    public static IReadOnlyList<string> PageRows { get; } =
    [
        "Postal codes: codes are typed as tokens; the state → city → code picker and its Move here wait on its rows, the city_postal table (AB#3399)",
        "Spans, Counties, 'City it carves from' and 'Carves out of' read as — : they need city_postal (AB#3399), which the reference database does not carry yet",
        $"columns: {KeepFromProposed}",
        "Rates into it: opening Rates filtered to this zone, or the rate editor with this zone as the destination, is not drawn — New rate on Rates adds one meanwhile (AB#3223)",
    ];
}
