using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>The Cities page: a MainView over the service area's cities through the contract file
/// cities.view.json, with the city record fields read by its records.</summary>
/// <remarks>The detail is the MainView's blade, whose PostalCodeList component shows the city's
/// postal codes.</remarks>
public sealed class CitiesPage : Grid, ICollapseAware
{
    public const string NoData = "Reading the cities of your service area…";

    // The toolbar's two commands: Exclude / Include.
    public const string ExcludeCommand = "action-0";
    public const string IncludeCommand = "action-1";
    /// <summary>The header's add-a-city command.</summary>
    public const string AddCityCommand = "add-a-city…";
    public const string AlreadyExcluded = "Already excluded. Include brings it back.";
    public const string AlreadyInside = "Inside the service area. Exclude takes it out.";
    public const string AddCityNotBuilt = "Adding one city from the census list is the service area's search (AB#3582 c). Use Service area… → Add city.";

    private readonly CityService? _service;

    /// <summary>The host's UI dispatcher: work-to-UI updates land on the UI thread.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>The last requery's note, null when there is none.</summary>
    public string? Notice { get; private set; }

    /// <summary>The listed edition, empty until a requery lands.</summary>
    public string Edition => _records.Edition;

    public CitiesPage(CityService? service = null)
    {
        _service = service;
        View = new MainView(DrayageContracts.View("cities.view.json"), _records)
        {
            Components = new BladeComponentFactory()
                .Register("PostalCodeList", (row, section) => PostalCodes((CityView)row, section)),
        };
        View.List.EmptyMessage = service is null
            ? "No service area: this host composes none, so there is no city to list."
            : NoData;
        View.Strip.Segments.Items.AddRange(Segments);
        View.Strip.Segments.SelectedIndex = 0;
        View.Strip.Segments.SelectionChanged += _ => ShowFiltered();

        // The header: the primary command navigates to the service area; the toolbar's two
        // commands act on the selected city.
        View.Frame.ShowHeaderActions(View.Contract.HeaderActions, true);
        View.Frame.PrimaryInvoked += () => NavigateRequested?.Invoke("Service area");
        View.Frame.ActionInvoked += name =>
        {
            var city = Selected;
            // With no selection or no service there is nothing to write, so no task reaches
            // Working.
            if (city is null || _service is null)
                return;
            // Each command acts only when it changes the state: Exclude on an included city,
            // Include on an excluded one; otherwise nothing is started and Refusal explains why.
            if (name == ExcludeCommand && !city.Excluded)
                Working?.Invoke(WriteAsync(_service.ExcludeAsync(city)));
            else if (name == IncludeCommand && city.Excluded)
                Working?.Invoke(WriteAsync(_service.IncludeAsync(city)));
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(View, 0, 0, 1, 1);
        // Shows an empty list at once so the empty message is visible before the first requery
        // lands.
        View.Show([]);
    }

    public MainView View { get; }
    public IMainViewRecords Records => _records;

    public MainViewFrame Frame => View.Frame;
    public DataGrid Grid => View.List;
    public CityView? Selected => View.Selected as CityView;

    public event Action<string>? NavigateRequested;

    /// <summary>A store write's outcome — null is success; never thrown, because a
    /// fire-and-forget task would fault with nobody awaiting it.</summary>
    public string? Refusal { get; private set; }

    /// <summary>Hands a write task to the host to run. Null: no write is started.</summary>
    public event Action<Task>? Working;

    /// <remarks>The contract's undrawn parts, each naming its ticket, followed by the gaps.</remarks>
    public IReadOnlyList<string> NotDrawn
    {
        get
        {
            var reasons = new List<string>();
            reasons.AddRange(DrayageContracts.ViewNotDrawn(View.Contract)
                .Select(r => r.Contains("AB#", StringComparison.Ordinal) ? r : r + " — AB#3582 (c)"));
            reasons.AddRange(Gaps);
            return reasons;
        }
    }

    private readonly CityRecords _records = new();
    private IReadOnlyList<CityView> _all = [];

    /// <summary>Re-query the service area; an unavailable postal-code directory becomes an empty
    /// listing carrying its message as the note.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // A page without a service keeps its initial empty listing and never sets Notice or
        // Edition.
        if (_service is null)
            return;
        CityListing listing;
        try
        {
            listing = await _service.ListAsync(ct).ConfigureAwait(false);
        }
        catch (PostalCodeDirectoryUnavailableException e)
        {
            // An unavailable directory is not an error for the page: it lists nothing and its
            // message becomes both the Notice and the list's empty text.
            listing = CityListing.Empty(e.Message);
        }
        // After the directory await the continuation may run off the UI thread; the switch comes
        // before Notice, the records and the list are touched, so every UI write below happens on
        // the dispatcher.
        await FrameSwitch.SwitchTo(Ui);
        Notice = listing.Note;
        _records.Edition = listing.Edition;
        _records.Rules = listing.Rules;
        // A null note clears the empty text rather than keeping NoData, so a successful empty
        // listing shows a blank list.
        View.List.EmptyMessage = listing.Note ?? "";
        Show(listing.Rows);
    }

    /// <summary>Show the service area's cities: the segments narrow the rows, and the header's
    /// add-a-city command is disabled with its reason.</summary>
    public void Show(IReadOnlyList<CityView> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        _all = rows;
        ShowFiltered();
        var commands = Frame.HeaderCommands;
        // The header may not have built its commands yet; the add command is then left untouched
        // and is disabled on the next Show.
        var add = commands?.PrimaryItems.FirstOrDefault(i => i.Name == AddCityCommand);
        if (add is not null)
        {
            add.IsEnabled = false;
            add.Tooltip = AddCityNotBuilt;
        }
    }

    /// <summary>Whether a city is in the segment: UN/LOCODE = a city with a locode;
    /// incorporated = not a CDP; unincorporated = the CDPs. Pure.</summary>
    public static bool InSegment(CityView city, string segment)
    {
        ArgumentNullException.ThrowIfNull(city);
        return segment switch
        {
            "UN/LOCODE" => city.City.Locode is { Length: > 0 },
            "Incorporated" => !city.City.IsCdp,
            "Unincorporated" => city.City.IsCdp,
            _ => true,
        };
    }

    /// <summary>The selection screen's segments.</summary>
    public static IReadOnlyList<string> Segments { get; } = ["All", "UN/LOCODE", "Incorporated", "Unincorporated"];

    /// <summary>What is still missing, each named where it lands.</summary>
    public static IReadOnlyList<string> Gaps { get; } =
    [
        "blade Identity pairs lsad · population: geography_city does not carry them yet — '—' until AB#3580",
        "blade Service area › Excluded by: the Exclude rule's author and date — '—' until the rule store stamps who (AB#3582 c)",
        "header Add a city…: the one-off search over geography_city — refused until AB#3582 (c)",
    ];

    private void ShowFiltered()
    {
        // A cleared selection (-1) falls back to All instead of indexing Segments out of range.
        var segment = View.Strip.Segments.SelectedIndex >= 0 ? Segments[View.Strip.Segments.SelectedIndex] : "All";
        // Inside counts every excluded-or-not row of the whole listing, not the segment, so the
        // header's count stays the same across segments.
        _records.Inside = _all.Count(c => !c.Excluded);
        View.Show([.. _all.Where(c => InSegment(c, segment))]);
    }

    /// <summary>The one write path: a refusal lands on the UI, a success re-queries.</summary>
    private async Task WriteAsync(Task<string?> write)
    {
        // Refusals come back as a value and are never thrown, so the task handed to Working
        // completes normally even when the store says no.
        var refusal = await write.ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Refusal = refusal;
        // Only a success re-queries; a refusal leaves the listing as it was so the refused row
        // stays where the user left it.
        if (refusal is null)
            await RequeryAsync().ConfigureAwait(false);
    }

    /// <summary>The blade's PostalCodeList component: a PostalCodePicker, read-only as the
    /// section is, over the city's codes and their holders.</summary>
    private static UiElement PostalCodes(CityView city, MainViewSection section)
    {
        var picker = new PostalCodePicker
        {
            IsReadOnly = section.ReadOnly,
            ShowSelectedList = false,
        };
        picker.Rows.AddRange(city.Codes.Select(c =>
        {
            var row = new PostalCodeRow(city.City.State, city.City.Name, c.PostalCode, c.HeldBy) { County = city.City.County };
            return row;
        }));
        picker.SetCodes(city.Codes.Select(c => c.PostalCode));
        return picker;
    }

    // ICollapseAware — the MainView's own width.
    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    // The MainView is arranged over the page's bounds before the grid lays out.
    public override void Layout()
    {
        // The view is arranged over the page's bounds before the grid lays out its single star
        // cell.
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>The records the cities contract reads its cells, pairs and refusals from.</summary>
    private sealed class CityRecords : IMainViewRecords
    {
        public int Rules { get; set; }
        public int Inside { get; set; }
        public string Edition { get; set; } = "";

        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        public string Cell(object row, string key)
        {
            var view = (CityView)row;
            var city = view.City;
            return key switch
            {
                "name" => city.Name,
                "kind" => city.IsCdp ? "Unincorporated" : "City",
                "lsad" => city.IsCdp ? "CDP" : "—",
                "cbsa" => Dash(city.CbsaTitle),
                "st" => city.State,
                "fn" => "—",
                "population" => "—",
                "locode" => city.Locode ?? "",
                "county" => Dash(city.County),
                "reason" => Reason(view),
                "heldBy" => view.Codes.Count == 0 ? "owns nothing" : $"{view.HeldCodes} of {view.Codes.Count}",
                "geoid" => Dash(city.PlaceGeoid),
                "codes" => view.Codes.Count.ToString("N0", CultureInfo.InvariantCulture),
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in cities.view.json."),
            };
        }

        public static string Reason(CityView city) =>
            city.Excluded ? "Excluded · was " + Joined(city.Reasons) : Joined(city.Reasons);

        private static string Joined(IReadOnlyList<string> reasons) =>
            reasons.Count != 0 ? string.Join(" · ", reasons) : "—";

        public StatusTone? Tone(object row, string key) =>
            key == "reason" && ((CityView)row).Excluded ? StatusTone.Warning : null;

        public bool Matches(object row, string search)
        {
            var view = (CityView)row;
            // A null or blank search matches every row. Name and county match anywhere, ignoring
            // case; postal codes match only by prefix, so "021" finds 02139 but "139" does not.
            var text = search?.Trim() ?? "";
            return text.Length == 0
                || view.City.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || view.City.County.Contains(text, StringComparison.OrdinalIgnoreCase)
                || view.Codes.Any(code => code.PostalCode.StartsWith(text, StringComparison.Ordinal));
        }

        public string Derived(string token, IReadOnlyList<object> rows) => token switch
        {
            "count" => Inside.ToString("N0", CultureInfo.InvariantCulture),
            "rules" => Rules.ToString("N0", CultureInfo.InvariantCulture),
            "edition" => Edition.Length != 0 ? Edition : "—",
            "listed" => rows.Count.ToString("N0", CultureInfo.InvariantCulture),
            _ => "—",
        };

        public string? Pair(object row, MainViewPair pair)
        {
            var view = (CityView)row;
            if (pair.Key is { } key)
                return Cell(row, key);
            // Pairs with a key read through Cell so blade and list show the same text; label pairs
            // come next, then the contract's literal.
            return pair.Label switch
            {
                "Reason" => view.Excluded ? "—" : Joined(view.Reasons),
                "Excluded by" => view.Excluded ? "—" : null,
                _ => pair.Literal,
            };
        }

        public string Summary(object row)
        {
            var view = (CityView)row;
            var kind = view.City.IsCdp ? "Census-designated place" : "Incorporated place";
            // Singular only at exactly one; zero reads "0 postal codes".
            var codes = view.Codes.Count == 1 ? "1 postal code" : $"{view.Codes.Count} postal codes";
            // Avoids doubling the suffix: "Kent County" stays as is, "Kent" becomes "Kent County".
            var county = view.City.County.EndsWith(" County", StringComparison.Ordinal) ? view.City.County : view.City.County + " County";
            var head = $"{kind} in {county}, {codes}.";
            return view.Excluded
                ? head + " Excluded; " + Joined(view.Reasons) + " would bring it in."
                : head + " In through " + Joined(view.Reasons) + ".";
        }

        public string Status(object row) => ((CityView)row).Excluded ? "Excluded" : "In service area";

        public string ActionLabel(object row, MainViewAction action) =>
            action.Name == ExcludeCommand && ((CityView)row).OnlyByItsOwnRule ? "Remove" : action.Label;

        public string? Refusal(object row, MainViewAction action)
        {
            var view = (CityView)row;
            return action.Name switch
            {
                ExcludeCommand when view.Excluded => AlreadyExcluded,
                IncludeCommand when !view.Excluded => AlreadyInside,
                "delete" => action.Rule,
                _ => null,
            };
        }

        /// <summary>
        /// Whitespace-only values show as a dash, but a non-blank value is returned untrimmed.
        /// </summary>
        private static string Dash(string value) => value.Trim().Length != 0 ? value : "—";
    }
}
