/*
 * Builds the shipper's service-area editor. It is a Panel that stacks a ports grid, a rules grid
 * with per-rule city counts, and an add field whose Kind picker decides which input boxes show and
 * how the draft rule is read. A host calls Show with a listing, ports and anchors. Picker, search
 * and button events then start async calls on ServiceAreaService and its Cities lookup, and each
 * task is handed to the Working event. Those calls return to the UI through
 * FrameSwitch.SwitchTo(Ui) before they touch controls; a success raises Changed and a refusal
 * lands in the notice line.
 */
using Ixrito.Drayage.Application;
using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>
/// Shipper service area. It holds two stacked lists: the ports, added from the place catalogue, and
/// the rules, with the count of cities each rule brings in. Below them is an add field. Its Kind picker
/// (Market, County, Radius or City) shows the boxes that name the rule: search rows, the state ›
/// county pair, or the anchor and miles pair. A preview of the draft rule, an add button and a notice
/// for refusals follow.
/// </summary>
public sealed class ServiceAreaPanel : Panel
{
    /// <summary>
    /// Offered to hosts as the panel's width; Layout itself reads Bounds, so at 340 the inner width
    /// w is 340 − 2×12 = 316.
    /// </summary>
    public const float Width = 340f;

    public const string Title = "Service area";
    public const string AddFromCatalogue = "Add from catalogue";
    public const string AddRuleLabel = "Add rule";
    public const string RemoveLabel = "Remove";
    public const string NoPorts = "No ports yet. Add a port from the catalogue.";
    public const string NoRules = "No service area yet — add a market to start.";

    private const float Gap = 8f;
    private const float LabelHeight = 18f;
    private const float BarHeight = 30f;
    private const float ButtonHeight = 28f;
    private const float TitleHeight = 24f;
    private const float PortsHeight = 120f;
    private const float RulesHeight = 150f;
    private const float PicksHeight = 130f;
    private const float PadX = 12f;

    /// <summary>The kinds of rule the add field offers. The Picks grid and its search box show only
    /// for a Market or a City row.</summary>
    public static IReadOnlyList<string> AddKinds { get; } = ["Market", "County", "Radius", "City"];

    /// <summary>
    /// Each grid keeps filtering and the column chooser off and uses 26-pixel rows.
    /// </summary>
    public DataGrid Ports { get; } = new() { CanFilter = false, ShowColumnChooser = false, RowHeight = 26, HeaderHeight = 26, FontSize = 12,
        EmptyMessage = NoPorts };
    public DataGrid Rules { get; } = new() { CanFilter = false, ShowColumnChooser = false, RowHeight = 26, HeaderHeight = 26, FontSize = 12,
        EmptyMessage = NoRules };
    /// <summary>
    /// A headerless single-column list that holds either market or city search results, depending
    /// on the Kind picker.
    /// </summary>
    public DataGrid Picks { get; } = new() { CanFilter = false, ShowColumnChooser = false, RowHeight = 26, HeaderHeight = 0, FontSize = 12, EmptyMessage = "" };

    private readonly ServiceAreaService? _service;
    private readonly PlaceService? _places;
    private readonly TextBlock _title = new() { FontSize = 15, Bold = true, Text = Title };
    private readonly TextBlock _foot = new() { FontSize = 11.5f };
    private readonly TextBlock _portsLabel = new() { FontSize = 12f, Bold = true, Text = "Ports" };
    private readonly Button _addPort = new() { Text = AddFromCatalogue, Variant = ButtonVariant.Secondary, FontSize = 12 };
    private readonly TextBlock _rulesLabel = new() { FontSize = 12f, Bold = true, Text = "Cities · rules" };
    private readonly Button _remove = new() { Text = RemoveLabel, Variant = ButtonVariant.Secondary, FontSize = 12, IsEnabled = false };
    private readonly ComboBox _kind = new() { FontSize = 12 };
    private readonly SearchBox _search = new() { Placeholder = "Search markets…", FontSize = 12 };
    private readonly ComboBox _state = new() { FontSize = 12, Placeholder = "State" };
    private readonly ComboBox _county = new() { FontSize = 12, Placeholder = "County" };
    private readonly ComboBox _anchor = new() { FontSize = 12, Placeholder = "Around" };
    /// <summary>
    /// Miles for a Radius rule, from 1 to 500 in steps of 5, starting at 60.
    /// </summary>
    private readonly NumericUpDown _miles = new() { Minimum = 1, Maximum = 500, Value = 60, Step = 5 };
    private readonly TextBlock _preview = new() { FontSize = 11.5f };
    private readonly Button _addRule = new() { Text = AddRuleLabel, Variant = ButtonVariant.Primary, FontSize = 12, IsEnabled = false };
    private readonly TextBlock _notice = new() { FontSize = 11.5f };
    /// <summary>
    /// Last search results, kept beside the Picks rows they fill.
    /// </summary>
    private IReadOnlyList<ServiceAreaMarket> _markets = [];
    private IReadOnlyList<string> _states = [];
    /// <summary>
    /// Index-aligned with the county picker's items, so Draft can read
    /// _counties[_county.SelectedIndex].
    /// </summary>
    private IReadOnlyList<ServiceAreaCounty> _counties = [];
    /// <summary>
    /// Index-aligned with the anchor picker's labels; Draft reads _anchors[_anchor.SelectedIndex].
    /// </summary>
    private IReadOnlyList<ServiceAreaAnchor> _anchors = [];
    private IReadOnlyList<ServiceAreaCity> _cities = [];
    private ServiceAreaCity? _selectedCity;
    /// <summary>
    /// Empty when no city is selected or the service cannot store rules.
    /// </summary>
    private string _selectedAction = "";
    /// <summary>
    /// Set while the panel refills its own pickers or grids, so their SelectionChanged handlers do
    /// not start a preview or a county load for each programmatic change.
    /// </summary>
    private bool _binding;

    public FrameDispatcher? Ui { get; set; }
    public ServiceAreaListing Listing { get; private set; } = ServiceAreaListing.Empty();
    public PlaceCatalogueDialog? Catalogue { get; private set; }
    public string PreviewText => _preview.Text;
    public string FootText => _foot.Text;
    public string Notice => _notice.Text;
    /// <summary>The selected city and the action its button names:
    /// "Remove exclude", "Exclude" or "Add city".</summary>
    public (ServiceAreaCity? City, string Action) Selected => (_selectedCity, _selectedAction);
    public Button AddPortButton => _addPort;
    public Button AddRuleButton => _addRule;
    public Button RemoveButton => _remove;
    public ComboBox KindPicker => _kind;
    public ComboBox StatePicker => _state;
    public ComboBox CountyPicker => _county;
    public ComboBox AnchorPicker => _anchor;
    public NumericUpDown Miles => _miles;
    public SearchBox Search => _search;
    /// <summary>
    /// Receives every task that an event handler starts instead of awaiting it, so a host can track
    /// or await the work; with no listener the task still runs unobserved.
    /// </summary>
    public event Action<Task>? Working;
    /// <summary>
    /// Raised after a rule, city or port change succeeds; the panel does not reload itself here.
    /// </summary>
    public event Action? Changed;

    public ServiceAreaPanel(ServiceAreaService? service = null, PlaceService? places = null)
    {
        _service = service;
        _places = places;
        Ports.Columns.AddRange(
        [
            CatalogueBody.Column("locode", "LOCODE", GridLength.Pixels(70), p => ((Place)p).Locode, true),
            CatalogueBody.Column("name", "Port", GridLength.Star(1), p => ((Place)p).Name),
        ]);
        Rules.Columns.AddRange(
        [
            CatalogueBody.Column("kind", "Kind", GridLength.Pixels(62), r => ((RuleRow)r).Rule.Kind.ToString()),
            CatalogueBody.Column("what", "What", GridLength.Star(1), r => ((RuleRow)r).Rule.What),
            CatalogueBody.Column("cities", "Cities", GridLength.Pixels(48), r => ((RuleRow)r).CitiesCell, align: SKTextAlign.Right),
        ]);
        // A city row reads like "Label · CDP · County", dropping the CDP part when IsCdp is false
        // and the county part when County is empty.
        Picks.Columns.Add(CatalogueBody.Column("pick", "", GridLength.Star(1), r => r switch
        {
            ServiceAreaMarket m => m.Title,
            ServiceAreaCity c => $"{c.Label}{(c.IsCdp ? " · CDP" : "")}{(c.County.Length > 0 ? $" · {c.County}" : "")}",
            _ => r.ToString() ?? "",
        }));
        _kind.Items.AddRange(AddKinds);
        // Set before the handler below is attached, so it starts nothing; the constructor calls
        // OnKindChanged itself at its end.
        _kind.SelectedIndex = 0;
        _kind.SelectionChanged += _ => { if (!_binding) OnKindChanged(); };
        _search.SearchRequested += text => Working?.Invoke(SearchAsync(text));
        _state.SelectionChanged += _ => { if (!_binding) Working?.Invoke(StateChangedAsync()); };
        _county.SelectionChanged += _ => { if (!_binding) Working?.Invoke(PreviewAsync()); };
        _anchor.SelectionChanged += _ => { if (!_binding) Working?.Invoke(PreviewAsync()); };
        _miles.ValueChanged += _ => { if (!_binding) Working?.Invoke(PreviewAsync()); };
        Picks.SelectionChanged += _ => { if (!_binding) Working?.Invoke(PreviewAsync()); };
        // Not guarded by _binding: Remove is enabled only while a RuleRow is selected and the
        // service can store.
        Rules.SelectionChanged += item => _remove.IsEnabled = item is RuleRow && _service is { CanStore: true };
        _addPort.Clicked += () => OpenCatalogue();
        _addRule.Clicked += () => Working?.Invoke(CommitAsync());
        _remove.Clicked += () => Working?.Invoke(RemoveAsync());
        foreach (var child in new UiElement[]
        {
            _title, _foot,
            _portsLabel, Ports, _addPort,
            _rulesLabel, Rules, _remove,
            _kind, _search, _state, _county, _anchor, _miles, Picks,
            _preview, _addRule, _notice,
        })
            Children.Add(child);
        OnKindChanged();
    }

    /// <summary>Shows a listing with its ports and the anchors the radius rule picks from.</summary>
    public void Show(ServiceAreaListing listing, IReadOnlyList<Place> ports, IReadOnlyList<ServiceAreaAnchor> anchors)
    {
        ArgumentNullException.ThrowIfNull(listing);
        ArgumentNullException.ThrowIfNull(ports);
        ArgumentNullException.ThrowIfNull(anchors);
        Listing = listing;
        _anchors = anchors;
        Ports.Items.Clear();
        Ports.Items.AddRange(ports);
        Ports.Refresh();
        // Each rule's city count, from the reasons the listing's members carry; an exclusion row reads -1.
        var counts = listing.Cities.SelectMany(m => m.Reasons.Select(reason => reason))
            .GroupBy(reason => reason, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        Rules.Items.Clear();
        Rules.Items.AddRange(listing.Rules.Select(r => new RuleRow(r, r.Kind == ServiceAreaRuleKind.Exclude ? -1 : counts.GetValueOrDefault(r.Reason))));
        Rules.Refresh();
        // The rules grid was just refilled, so no selected rule remains for Remove to act on.
        _remove.IsEnabled = false;
        _foot.Text = listing.Footer;
        // The listing's own note wins; without one, a panel built with no service says why rules
        // cannot be stored.
        _notice.Text = listing.Note ?? (_service is null ? "No service area: this install composes no customer database, so rules cannot be stored." : "");
        _notice.IsVisible = _notice.Text.Length > 0;
        _addPort.IsEnabled = _places is not null;
        _binding = true;
        try
        {
            // The prior anchor is found again by its label text; an anchor that gains or loses its
            // point changes label (" · no point") and so is not re-selected.
            var prior = _anchor.SelectedItem;
            _anchor.Items.Clear();
            _anchor.Items.AddRange(anchors.Select(a => a.IsPlaced ? a.Label : $"{a.Label} · no point"));
            _anchor.SelectedIndex = prior == null ? -1 : _anchor.Items.IndexOf(prior);
        }
        finally { _binding = false; }
        // Recomputes the selected city's action against the new listing, since membership and
        // exclusions may have changed.
        if (_selectedCity is { } c)
            ShowSelected(c);
    }

    /// <summary>
    /// Names the city the shipper selected and the action its button offers: removing its exclusion,
    /// excluding a member city, or adding a city that is neither.
    /// </summary>
    public void ShowSelected(ServiceAreaCity city)
    {
        _selectedCity = city;
        // Exclusion is tested before membership, so a city that is both excluded and a member
        // offers "Remove exclude", which matches the order ActOnSelectedAsync follows.
        _selectedAction = _service is { CanStore: true } && city is not null
            ? Listing.Excluded.Any(c => c.PlaceGeoid == city.PlaceGeoid)
                ? "Remove exclude"
                : Listing.Cities.Any(m => m.City.PlaceGeoid == city.PlaceGeoid) ? "Exclude" : "Add city"
            : "";
    }

    /// <summary>Opens the place catalogue to add ports.</summary>
    public PlaceCatalogueDialog? OpenCatalogue()
    {
        // Without a place service there is no catalogue, and Show keeps the add-port button
        // disabled.
        if (_places is null)
            return null;
        var dialog = new PlaceCatalogueDialog(_places) { Ui = Ui };
        dialog.Working += t => Working?.Invoke(t);
        dialog.Committed += _ => Changed?.Invoke();
        Catalogue = dialog;
        // The close callback clears Catalogue. The dialog is still loaded and returned when no
        // Scene is there to show it.
        Scene?.ShowDialog(dialog, () => Catalogue = null);
        var load = dialog.LoadAsync();
        Working?.Invoke(load);
        return dialog;
    }

    /// <summary>The draft rule the add field reads, from the Kind picker and its fields.</summary>
    public ServiceAreaRule? Draft() => _kind.SelectedItem switch
    {
        "Market" => Picks.SelectedItem is ServiceAreaMarket m ? new(ServiceAreaRuleKind.Market, m.Cbsa, m.Title) : new ServiceAreaRule(ServiceAreaRuleKind.Market, "", ""),
        "County" => _county.SelectedIndex >= 0 && _county.SelectedIndex < _counties.Count
            ? new ServiceAreaRule(ServiceAreaRuleKind.County, _counties[_county.SelectedIndex].Geoid, _counties[_county.SelectedIndex].Name)
            : new ServiceAreaRule(ServiceAreaRuleKind.County, "", ""),
        "Radius" => _anchor.SelectedIndex >= 0 && _anchor.SelectedIndex < _anchors.Count
            ? ServiceAreaService.RadiusRule(_anchors[_anchor.SelectedIndex], (int)Math.Round((double)_miles.Value))
            : new ServiceAreaRule(ServiceAreaRuleKind.Radius, "", ""),
        "City" => Picks.SelectedItem is ServiceAreaCity c ? new(ServiceAreaRuleKind.City, c.PlaceGeoid, c.Label) : new ServiceAreaRule(ServiceAreaRuleKind.City, "", ""),
        _ => null,
    };

    /// <summary>Searches the markets or the cities, by the selected kind, into the picks grid; the
    /// other kinds list nothing.</summary>
    public async Task SearchAsync(string text, CancellationToken ct = default)
    {
        // With no service or no Cities lookup, the search does nothing and the picks stay as they
        // are.
        if (_service?.Cities is not { } cities)
            return;
        // The kind is read before the await, so results go into the grid that matches the kind at
        // the time of the search.
        var kind = _kind.SelectedItem;
        IReadOnlyList<object> rows = kind switch
        {
            "Market" => _markets = await cities.MarketsAsync(text, ct: ct).ConfigureAwait(false),
            "City" => _cities = await cities.SearchAsync(text, ct: ct).ConfigureAwait(false),
            _ => [],
        };
        // The lookups continue off the UI context because of ConfigureAwait(false), so control
        // updates need this switch back to Ui.
        await FrameSwitch.SwitchTo(Ui);
        // Refilling Picks under _binding avoids a preview per row change; one preview follows
        // below.
        _binding = true;
        try
        {
            Picks.Items.Clear();
            Picks.Items.AddRange(rows);
            Picks.Refresh();
        }
        finally { _binding = false; }
        await PreviewAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Loads the state list for the county boxes, once.</summary>
    public async Task LoadStatesAsync(CancellationToken ct = default)
    {
        // "Once" rests on the list being non-empty: an empty result from StatesAsync leaves the
        // guard open for the next County selection.
        if (_service?.Cities is not { } cities || _states.Count > 0)
            return;
        _states = await cities.StatesAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        _binding = true;
        try
        {
            _state.Items.Clear();
            _state.Items.AddRange(_states);
            // No state is chosen, so the county picker stays empty until the user picks one.
            _state.SelectedIndex = -1;
        }
        finally { _binding = false; }
    }

    private async Task StateChangedAsync(CancellationToken ct = default)
    {
        // The selected index is checked against _states because the picker's items were copied
        // from that list in the same order.
        if (_service?.Cities is not { } cities || _state.SelectedIndex < 0 || _state.SelectedIndex >= _states.Count)
            return;
        _counties = await cities.CountiesAsync(_states[_state.SelectedIndex], ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        _binding = true;
        try
        {
            _county.Items.Clear();
            _county.Items.AddRange(_counties.Select(c => c.Name));
            // The county selection is cleared, so the preview that follows reads a County draft
            // with an empty id.
            _county.SelectedIndex = -1;
        }
        finally { _binding = false; }
        await PreviewAsync(ct).ConfigureAwait(false);
    }

    public async Task PreviewAsync(CancellationToken ct = default)
    {
        // Draft is read on the calling thread before any await, so it reflects the controls as
        // they are when the preview starts.
        var draft = Draft();
        if (draft is null || _service is null)
        {
            await FrameSwitch.SwitchTo(Ui);
            _preview.Text = "";
            _addRule.IsEnabled = false;
            return;
        }
        var preview = await _service.PreviewAsync(draft, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        _preview.Text = preview.Text;
        // Add stays disabled when the preview carries a refusal or when the service cannot store,
        // even if the draft is complete.
        _addRule.IsEnabled = preview.Refusal is null && _service.CanStore;
    }

    public async Task CommitAsync(CancellationToken ct = default)
    {
        if (_service is not { } service || Draft() is not { } rule)
            return;
        // AddAsync answers with a refusal string or null; only null counts as success.
        var refusal = await service.AddAsync(rule, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        if (refusal is not null)
        {
            _notice.Text = refusal;
            _notice.IsVisible = true;
            return;
        }
        // On success the notice and the draft fields are left as they are; Show resets the notice
        // when it is called again.
        Changed?.Invoke();
    }

    public async Task RemoveAsync(CancellationToken ct = default)
    {
        // Only a selected RuleRow can be removed; its rule's Id is what the service receives.
        if (_service is not { } service || Rules.SelectedItem is not RuleRow { Rule: var rule })
            return;
        var refusal = await service.RemoveAsync(rule.Id, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        if (refusal is not null)
        {
            _notice.Text = refusal;
            _notice.IsVisible = true;
            return;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Acts on the selected city. It removes the city's exclusion when the city is excluded for the shipper,
    /// excludes it when it is a member, and adds it otherwise.
    /// </summary>
    public async Task ActOnSelectedAsync(CancellationToken ct = default)
    {
        if (_service is not { } service || _selectedCity is not { } city)
            return;
        // Both tests compare PlaceGeoid values, the same way ShowSelected chooses its label.
        var excluded = Listing.Excluded.Any(c => c.PlaceGeoid == city.PlaceGeoid);
        var member = Listing.Cities.Any(m => m.City.PlaceGeoid == city.PlaceGeoid);
        // To lift an exclusion, an Exclude rule is built from the city only to take its Id for
        // RemoveAsync.
        var refusal = excluded
            ? await service.RemoveAsync(new ServiceAreaRule(ServiceAreaRuleKind.Exclude, city.PlaceGeoid, city.Label).Id, ct).ConfigureAwait(false)
            : member ? await service.ExcludeCityAsync(city, ct).ConfigureAwait(false)
            : await service.AddCityAsync(city, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        if (refusal is not null)
        {
            _notice.Text = refusal;
            _notice.IsVisible = true;
            return;
        }
        Changed?.Invoke();
    }

    public sealed record RuleRow(ServiceAreaRule Rule, int Cities)
    {
        /// <summary>
        /// Counts use invariant grouping, so 1234 reads "1,234"; an exclusion row's −1 is shown as
        /// the fixed text "−1".
        /// </summary>
        public string CitiesCell => Cities >= 0 ? Cities.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "−1";
    }

    private void OnKindChanged()
    {
        var kind = _kind.SelectedItem;
        // Search and Picks show for Market and City, the state and county pair for County, and the
        // anchor and miles pair for Radius.
        _search.IsVisible = kind is "Market" or "City";
        _search.Placeholder = kind == "Market" ? "Search markets…" : "Search cities…";
        Picks.IsVisible = kind is "Market" or "City";
        _state.IsVisible = kind == "County";
        _county.IsVisible = kind == "County";
        _anchor.IsVisible = kind == "Radius";
        _miles.IsVisible = kind == "Radius";
        _binding = true;
        try
        {
            // Old picks belong to the previous kind, so they are cleared under _binding to keep a
            // stale row from driving a preview.
            Picks.Items.Clear();
            Picks.Refresh();
        }
        finally { _binding = false; }
        _preview.Text = "";
        _addRule.IsEnabled = false;
        // States are loaded only when County is chosen; LoadStatesAsync returns at once after a
        // successful first load.
        if (kind == "County")
            Working?.Invoke(LoadStatesAsync());
        // Runs for every kind, so the preview and the add button reflect the empty draft of the
        // new kind.
        Working?.Invoke(PreviewAsync());
    }

    /// <summary>The panel's fixed preferred height.</summary>
    public float PreferredHeight => 796f;

    /// <summary>
    /// Lays the children out top to bottom from Bounds with 12 of padding. The add-field boxes
    /// share one row and are told apart only by visibility: with w = 316, search spans x+118 for
    /// 198, the state box x+118 for 70, the county box x+196 for 120, the anchor box x+118 for 120
    /// and miles x+246 for 70. A hidden Picks grid takes no height, which moves the preview, add
    /// button and notice up by 130.
    /// </summary>
    public override void Layout()
    {
        var b = Bounds;
        var x = b.Left + PadX;
        var w = Math.Max(0, b.Width - 2 * PadX);
        var y = b.Top + PadX;
        _title.Arrange(SKRect.Create(x, y, w, TitleHeight));
        y += TitleHeight;
        _foot.Arrange(SKRect.Create(x, y, w, LabelHeight));
        y += LabelHeight + Gap;
        _portsLabel.Arrange(SKRect.Create(x, y, w, LabelHeight));
        y += LabelHeight;
        Ports.Arrange(SKRect.Create(x, y, w, PortsHeight));
        y += PortsHeight + Gap;
        _addPort.Arrange(SKRect.Create(x, y, 150, ButtonHeight));
        y += ButtonHeight + 2 * Gap;
        _rulesLabel.Arrange(SKRect.Create(x, y, w, LabelHeight));
        y += LabelHeight;
        Rules.Arrange(SKRect.Create(x, y, w, RulesHeight));
        y += RulesHeight + Gap;
        _remove.Arrange(SKRect.Create(x, y, 90, ButtonHeight));
        y += ButtonHeight + 2 * Gap;
        // The add field: the Kind picker beside the boxes its kind shows.
        _kind.Arrange(SKRect.Create(x, y, 110, BarHeight));
        _search.Arrange(SKRect.Create(x + 118, y, Math.Max(0, w - 118), BarHeight));
        _state.Arrange(SKRect.Create(x + 118, y, 70, BarHeight));
        _county.Arrange(SKRect.Create(x + 196, y, Math.Max(0, w - 196), BarHeight));
        _anchor.Arrange(SKRect.Create(x + 118, y, Math.Max(0, w - 118 - 78), BarHeight));
        _miles.Arrange(SKRect.Create(x + w - 70, y, 70, BarHeight));
        y += BarHeight + Gap;
        Picks.Arrange(SKRect.Create(x, y, w, Picks.IsVisible ? PicksHeight : 0));
        y += (Picks.IsVisible ? PicksHeight : 0) + Gap;
        _preview.Arrange(SKRect.Create(x, y, w, LabelHeight));
        y += LabelHeight;
        _addRule.Arrange(SKRect.Create(x, y, 100, ButtonHeight));
        y += ButtonHeight + 2 * Gap;
        _notice.Arrange(SKRect.Create(x, y, w, 36));
        base.Layout();
    }
}
