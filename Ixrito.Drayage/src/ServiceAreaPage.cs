using Ixrito;
using Ixrito.Drayage.Application;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>
/// The coverage workspace: the banded service-area map on the right and the rule panel on the left.
/// The engine decides what is inside. This page draws it, lets a rule be added and a city be
/// excluded, and re-asks the engine after either: the map never computes its own coverage.
/// </summary>
public sealed class ServiceAreaPage : Grid
{
    private readonly ServiceAreaService? _service;
    private readonly PlaceService? _places;
    private readonly WorldCityFeatures? _world;
    private readonly ScrollView _scroll = new();

    /// <summary>
    /// Setting the dispatcher here hands it to both the map and the panel; reading returns the
    /// map's.
    /// </summary>
    public FrameDispatcher Ui
    {
        get => Map.Ui;
        set
        {
            Map.Ui = value;
            Panel.Ui = value;
        }
    }

    public event Action<Task>? Working;

    /// <summary>The map workspace this page built. The request wire binds it, to its selection and its sizing.</summary>
    public MapPage Map { get; }

    public ServiceAreaPanel Panel { get; }

    /// <summary>The last listing, for the request wire to name what was done.</summary>
    public ServiceAreaListing Listing { get; private set; } = ServiceAreaListing.Empty();

    public ServiceAreaPage(MapPage map, ServiceAreaService? service = null, PlaceService? places = null)
    {
        Map = map ?? throw new ArgumentNullException(nameof(map));
        _service = service;
        _places = places;
        Panel = new ServiceAreaPanel(service, places);

        Panel.Working += task => Working?.Invoke(task);
        // Any rule or exclusion change re-asks the engine rather than patching the map locally,
        // and the requery is reported as work like any other task.
        Panel.Changed += () => Working?.Invoke(RequeryAsync());
        Map.Working += task => Working?.Invoke(task);

        if (service?.Cities is { } cities)
        {
            _world = new WorldCityFeatures(cities);
            Map.CitySource = _world;
            // Below zoom 8 the city layer is not drawn.
            Map.Cities.MinZoom = 8; // a thousand cities are noise at the country view
            Map.Cities.SourceName = "census places · geography_city";
            Map.Cities.Legend.Add(new MapLegendRow(MapLegendGlyph.Ring, MapTone.Primary, "In your service area"));
            Map.Cities.Legend.Add(new MapLegendRow(MapLegendGlyph.Ring, MapTone.Muted, "Not in your service area"));
        }

        Map.Map.SelectionChanged += OnSelection;

        _scroll.Content = Panel;
        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Pixels(340));
        Columns.Add(GridLength.Star(1));
        Add(_scroll, 0, 0);
        Add(Map, 0, 1);
    }

    /// <summary>Ask the engine the coverage and redraw: the panel, the map's painting, and the home view.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        var listing = _service is null
            ? ServiceAreaListing.Empty("No service area: this install composes no customer database, so rules cannot be stored.")
            : await _service.ListAsync(ct).ConfigureAwait(false);
        var ports = _places is not null
            ? await _places.ListAsync(ct).ConfigureAwait(false)
            : Array.Empty<Place>();
        var anchors = _service is not null
            ? await _service.AnchorsAsync(ct).ConfigureAwait(false)
            : Array.Empty<ServiceAreaAnchor>();

        // First view only: after that the operator owns the viewport, and a requery must not take it back.
        if (!Map.HasViewed && listing.Cities.Count > 0)
            Map.FirstView = GeoBounds.Of(listing.Cities.Select(m => new GeoPoint(m.City.Latitude, m.City.Longitude)));

        await Map.RequeryAsync(ct).ConfigureAwait(false);
        // Everything below touches controls and the drawn overlay, so it runs only after switching
        // back to the UI dispatcher; the awaits above resume off it.
        await FrameSwitch.SwitchTo(Ui);

        Listing = listing;
        if (_world is not null)
        {
            // Keyed by place geoid with ordinal comparison. ToDictionary throws if the listing
            // carries the same geoid twice.
            _world.Inside = listing.Cities.ToDictionary(
                m => m.City.PlaceGeoid,
                m => m.Reasons,
                StringComparer.Ordinal);
            _world.Excluded = listing.Excluded.Select(c => c.PlaceGeoid).ToHashSet(StringComparer.Ordinal);
            // The overlay reads Inside and Excluded when painting, so features are invalidated
            // after both are replaced or the old banding stays on screen.
            Map.Map.InvalidateFeatures();
        }

        Panel.Show(listing, ports, anchors);

        // Re-shows the side pane only when both a city pin is still selected on the map and the
        // panel still holds a selected member, so the status row reflects the new listing after a
        // rule or exclusion changes it.
        if (Map.SidePane.Selection.Selected is { Kind: "city" } pin
            && Panel.Selected.Item1 is { } member)
            ShowCity(pin, member);
    }

    /// <summary>
    /// Open the side pane on a service-area city and act on it.
    /// </summary>
    private void OnSelection(MapFeatureRef? selected)
    {
        if (selected is not { Kind: "city" } pin)
        {
            Panel.ShowSelected(null);
            return;
        }

        // Cities already in the drawn overlay are shown without a lookup; only unknown ids go to
        // the engine.
        if (_world?.Drawn(pin.Id) is { } drawn)
        {
            ShowCity(pin, drawn);
            return;
        }

        // A city built later in the session is not in the drawn overlay.
        if (_service?.Cities is { } cities)
            Working?.Invoke(SelectAsync(cities, pin, pin.Id));
    }

    private async Task SelectAsync(IServiceAreaCities cities, MapFeatureRef pin, string placeGeoid, CancellationToken ct = default)
    {
        var found = await cities.FindAsync([placeGeoid], ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // FindAsync may return nothing; ShowCity then clears the panel selection and leaves the
        // side pane as it was.
        ShowCity(pin, found.FirstOrDefault());
    }

    private void ShowCity(MapFeatureRef pin, ServiceAreaCity? city)
    {
        Panel.ShowSelected(city);
        if (city is null) return;

        // Exclusion wins over membership: a city listed in both shows "Excluded". A city in
        // neither shows as outside; this status comes from the last listing, not a fresh query.
        var inside = Listing.Excluded.Any(c => c.PlaceGeoid == city.PlaceGeoid)
            ? "Excluded"
            : Listing.Cities.FirstOrDefault(m => m.City.PlaceGeoid == city.PlaceGeoid) is { } member
                ? string.Join(", ", member.Reasons)
                : "Not in your service area";

        Map.SidePane.ShowSelection(pin, city.Label, city.IsCdp ? "Census-designated place" : "City",
        [
            ("City", city.Label),
            ("County", city.County.Length == 0 ? "—" : city.County),
            ("Market", city.CbsaTitle.Length == 0 ? "—" : city.CbsaTitle),
            ("LOCODE", city.Locode ?? "—"),
            ("Service area", inside),
        ]);

        // Exclude is drawn as a subtle action; any other action as the default one.
        var (_, label) = Panel.Selected;
        // An empty label means no action applies, so both the caption and the handler are cleared
        // rather than showing a blank button.
        Map.SidePane.Selection.SetAction(label.Length == 0 ? null : label, label.Length == 0 ? null : () => Working?.Invoke(Panel.ActOnSelectedAsync()),
            label == "Exclude" ? ButtonVariant.Subtle : ButtonVariant.Default);
    }

    public override void Layout()
    {
        base.Layout();
        // The panel is given at least the scroll view's height, and more when it prefers it, so
        // the scroll view has content taller than itself to scroll.
        Panel.Arrange(SKRect.Create(_scroll.Bounds.Left, _scroll.Bounds.Top,
            _scroll.Bounds.Width, Math.Max(_scroll.Bounds.Height, Panel.PreferredHeight)));
    }
}
