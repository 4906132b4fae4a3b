using Ixrito.Drayage.Application;

namespace Ixrito.Drayage;

/// <summary>The map page: reference layers, place pins and a street view over a map, with the layer
/// panel in a side pane. Null means "not configured".</summary>
public sealed class MapPage : Grid
{
    /// <summary>
    /// Loads await SwitchTo on this before touching the page.
    /// </summary>
    public FrameDispatcher? Ui { get; set; }   // marshals loaded results back onto the frame thread

    public MapView Map { get; }
    public LayerPanel Panel { get; }           // shown in the side pane
    public MapSidePane SidePane { get; }
    public PolygonLayer Counties { get; }
    public PolygonLayer States { get; }
    public PolygonLayer ZoneCells { get; }
    public PolygonLayer PostalCodes { get; }
    public PolygonLayer Buildings { get; }
    public PolygonLayer Water { get; }
    public IReadOnlyDictionary<string, LineLayer> Roads { get; }
    public PointLayer Cities { get; }

    /// <summary>The city pin source. When null, the city pins come from the pin set's own list.</summary>
    public IMapFeatures? CitySource { get; set; }

    /// <summary>Whether place names draw under the city dots, one shared toggle on the Cities group.</summary>
    public ToggleSwitch CityNames { get; }
    public PointLayer Terminals { get; }
    public PointLayer Ports { get; }

    /// <summary>The reference-data road layers by kind, each its own visibility toggle, off until
    /// asked for.</summary>
    public IReadOnlyDictionary<string, MapLayer> RoadLayers { get; }

    /// <summary>The text of the notice strip.</summary>
    public string Notice => _notice.Text;

    /// <summary>The basemap selector of the layer panel.</summary>
    public SegmentedControl Basemap => Panel.BasemapSelector;

    readonly TextBlock _notice = new() { IsHitTestVisible = false };   // the notice strip

    readonly MapService? _service;
    readonly ZoneCellFeatures? _zoneCells;

    public MapPage(MapService? service = null, DrayageMapTiles? tiles = null)
    {
        _service = service;
        tiles ??= DrayageMapTiles.None;
        Map = new MapView { Attribution = Attribution, Zoom = DefaultZoom };
        // The tile cache is capped at 256 MiB, 268,435,456 bytes.
        if (tiles.CacheDirectory is { } cache) Map.Tiles.DiskCache = new TileDiskCache(cache, 256L * 1024 * 1024);
        var roads = new Dictionary<string, MapLayer>(StringComparer.Ordinal);

        // With no service every layer still exists with an empty list, so the panel, legends and
        // toggles stay the same.
        IMapFeatures RoadSource(string kindName, double minZoom, PinGlyph glyph, MapTone ungraded, float[]? dash = null) =>
            service is null
                ? new MapFeatureList(Array.Empty<MapFeature>())
                : new RoadLayerFeatures(service, kindName, minZoom, glyph, ungraded, dash);

        // Counties sit under everything as a basemap layer and are not hit-tested.
        Counties = new PolygonLayer("counties", service is null
            ? new MapFeatureList(Array.Empty<MapFeature>())
            : new CountyFeatures(service)) { IsBasemap = true, IsInteractive = false, Label = "Counties", SourceName = "US Census Bureau TIGER" };
        Map.Layers.Add(Counties);
        // Water under the roads, from zoom 9; its names from city detail.
        Water = new PolygonLayer("water", service is null
            ? new MapFeatureList(Array.Empty<MapFeature>())
            : new WaterFeatures(service))
        {
            MinZoom = 9.0, LabelMinZoom = SinglePinZoom, IsInteractive = true, Label = "Water", SourceName = "US Census Bureau TIGER",
            One = "water body", Many = "water bodies", Style = WaterFeatures.Style,
        };
        Water.Legend.Add(new MapLegendRow(MapLegendGlyph.Area, MapTone.Accent, "Lakes, rivers, bays and canals, from zoom 9"));
        Map.Layers.Add(Water);
        States = new PolygonLayer("states", service is null
            ? new MapFeatureList(Array.Empty<MapFeature>())
            : new StateFeatures(service)) { IsInteractive = true, Label = "States", SourceName = "US Census Bureau TIGER", One = "state", Many = "states", Style = StateFeatures.Style, LabelMinZoom = 4.0 };   // state names from zoom 4
        States.Legend.Add(new MapLegendRow(MapLegendGlyph.Line, MapTone.Secondary, "State line · name at the centre"));
        Map.Layers.Add(States);
        // Postal codes over the states and counties, under the roads and pins.
        PostalCodes = new PolygonLayer("postal", service is null
            ? new MapFeatureList(Array.Empty<MapFeature>())
            : new PostalCodeFeatures(service)) { MinZoom = 9.0, LabelMinZoom = 12.0, IsVisible = true, Label = "Postal codes", SourceName = "TIGER ZCTA5", One = "postal code", Many = "postal codes", Style = PostalCodeFeatures.Style };
        PostalCodes.Legend.Add(new MapLegendRow(MapLegendGlyph.Border, MapTone.Secondary, "ZCTA boundary · code from zoom 12"));
        Map.Layers.Add(PostalCodes);
        // Buildings from zoom 15, with their own style over imagery.
        Buildings = new PolygonLayer("buildings", service is null
            ? new MapFeatureList(Array.Empty<MapFeature>())
            : new BuildingFeatures(service))
        {
            MinZoom = 15.0, Label = "Buildings", SourceName = "FEMA USA Structures", One = "building", Many = "buildings",
            Style = BuildingFeatures.Style, ImageryStyle = BuildingFeatures.OverImagery,
        };
        Buildings.Legend.Add(new MapLegendRow(MapLegendGlyph.Area, MapTone.Warning, "Footprint · height in the tooltip, from zoom 15"));
        Map.Layers.Add(Buildings);
        // Streets under the pins: three TIGER layers, each from the zoom its kind starts at.
        var lines = new Dictionary<string, LineLayer>(StringComparer.Ordinal);
        // Added local, then secondary, then primary, so highways draw over major roads and major
        // roads over streets.
        foreach (var (layerKind, label, legend) in new (string, string, string)[]
                 {
                     ("local", "Streets", "Local roads, from zoom 13"),
                     ("secondary", "Major roads", "US and state highways, arterials, from zoom 10"),
                     ("primary", "Highways", "Interstates and expressways, from zoom 7"),
                 })
        {
            var layer = new LineLayer($"road_{layerKind}", service is null ? new MapFeatureList(Array.Empty<MapFeature>()) : new TigerRoadFeatures(service, layerKind))
            {
                MinZoom = TigerRoadFeatures.MinZoomFor(layerKind), LabelMinZoom = TigerRoadFeatures.LabelMinZoomFor(layerKind),
                Style = TigerRoadFeatures.StyleFor(layerKind), IsInteractive = true, Label = label,
                SourceName = "US Census Bureau TIGER", One = "road", Many = "roads",
            };
            layer.Legend.Add(new MapLegendRow(MapLegendGlyph.Line, TigerRoadFeatures.StyleFor(layerKind).Stroke, legend));
            lines[layerKind] = layer;
            Map.Layers.Add(layer);
        }
        Roads = lines;
        // Zone footprints: one translucent cell per held ZCTA. The holdings are set by Show.
        _zoneCells = service is null ? null : new ZoneCellFeatures(service);
        // The cast gives both sides of ?? one type. _zoneCells is kept apart so Show can set its
        // holdings.
        ZoneCells = new PolygonLayer("zcta", _zoneCells ?? (IMapFeatures)new MapFeatureList(Array.Empty<MapFeature>()))
        {
            MinZoom = 8.0, Label = "Zones", SourceName = "TIGER ZCTA5", One = "zone cell", Many = "zone cells",
        };
        ZoneCells.Legend.Add(new MapLegendRow(MapLegendGlyph.Area, MapTone.CrumbTertiary, "Held by a zone"));
        ZoneCells.Legend.Add(new MapLegendRow(MapLegendGlyph.WavyLine, MapTone.CrumbTertiary, "Held by more than one zone"));
        Map.Layers.Add(ZoneCells);
        // The reference-data road layers, one toggle each; off until asked for, like the place markers.
        foreach (var kind in MapLayerVocabulary.RoadLayers)
        {
            // Any road kind not named here becomes a gate pin from zoom 9.
            MapLayer layer = kind.Id switch
            {
                "hazmat" => new LineLayer(kind.Id, RoadSource(kind.Kind, LineLayerMinZoom, PinGlyph.Round, MapTone.Danger)) { MinZoom = LineLayerMinZoom },
                "truck" => new LineLayer(kind.Id, RoadSource(kind.Kind, LineLayerMinZoom, PinGlyph.Round, MapTone.Highlight, new[] { 2f, 3f })) { MinZoom = LineLayerMinZoom },
                "bridges" => new PointLayer(kind.Id, RoadSource(kind.Kind, PointLayerMinZoom, PinGlyph.Round, MapTone.Duration)) { MinZoom = PointLayerMinZoom, PinRadius = 4f, LabelMinZoom = SinglePinZoom },
                "rail" => new PointLayer(kind.Id, RoadSource(kind.Kind, PointLayerMinZoom, PinGlyph.Dot, MapTone.Primary)) { MinZoom = PointLayerMinZoom, PinRadius = 3.5f, LabelMinZoom = 13.0 },
                "parking" => new PointLayer(kind.Id, RoadSource(kind.Kind, PointLayerMinZoom, PinGlyph.Gate, MapTone.CrumbTertiary)) { MinZoom = PointLayerMinZoom, PinRadius = 4f, LabelMinZoom = SinglePinZoom },
                _ => new PointLayer(kind.Id, RoadSource(kind.Kind, PointLayerMinZoom, PinGlyph.Gate, MapTone.Primary)) { MinZoom = PointLayerMinZoom, PinRadius = 4f, LabelMinZoom = SinglePinZoom },
            };
            layer.Label = kind.Label;
            layer.SourceName = kind.SourceName;
            layer.One = kind.One;
            layer.Many = kind.Many;
            layer.IsVisible = false;     // off until asked for, the same on/off the place markers have
            foreach (var row in kind.Legend)
                layer.Legend.Add(row);
            roads[kind.Id] = layer;
            Map.Layers.Add(layer);
        }
        RoadLayers = roads;
        // Pins: added after the lines above, so the places draw over the roads.
        Cities = new PointLayer("cities", new MapFeatureList(Array.Empty<MapFeature>()))
        {
            MinZoom = CityMinZoom,
            Label = "Cities",
            SourceName = "census places",
            LabelMinZoom = PointLayerMinZoom,
        };
        Terminals = new PointLayer("terminals", new MapFeatureList(Array.Empty<MapFeature>()))
        {
            Label = "Terminals",
            SourceName = "SMDG",
            LabelMinZoom = 10.0,
            PinRadius = 5f,
        };
        Ports = new PointLayer("ports", new MapFeatureList(Array.Empty<MapFeature>()))
        {
            Label = "Ports",
            SourceName = "UN/LOCODE",
        };
        Map.Layers.Add(Cities);
        Map.Layers.Add(Terminals);
        Map.Layers.Add(Ports);
        // The layer panel: groups are checkbox sections, and below the collapse width the panel closes.
        Panel = new LayerPanel { Map = Map, CollapseBelowWidth = PanelCollapseBelow };
        // The boundaries sit at the top.
        Panel.AddSection("Boundaries", States, PostalCodes);
        // The panel lists roads from the coarsest down, the reverse of their draw order.
        Panel.AddSection("Roads", Roads["primary"], Roads["secondary"], Roads["local"]);
        Panel.AddSection("Water", Water);
        Panel.AddSection("Buildings", Buildings);
        var cities = Panel.AddSection("Cities", Cities);
        // The option reads and writes Cities.ShowLabels directly, so the toggle and the layer
        // cannot disagree.
        CityNames = Panel.AddOption(cities, "City names", () => Cities.ShowLabels, (on) => Cities.ShowLabels = on);
        foreach (var (heading, ids) in MapLayerVocabulary.Sections)
            Panel.AddSection(heading, ids.Select(id => roads[id]).ToArray());
        Panel.AddBasemapSection(null, tiles.Aerials, "Base imagery");
        // The street view, hidden until asked for, in its own row under the map.
        Street = new StreetView { IsVisible = false };
        StreetViewButton = new Button { Text = OpenStreetView, HorizontalAlignment = Alignment.Start, VerticalAlignment = Alignment.Start };
        StreetViewButton.Clicked += () => { if (IsStreetViewOpen) CloseStreet(); else OpenStreet(); };
        // A click on the map moves the eye there while the street view is open.
        Map.Clicked += at => { if (IsStreetViewOpen) MoveEye(at); };
        // Panning the street view moves the eye; it reloads past StreetReloadMetres.
        Street.ViewChanged += OnStreetViewChanged;
        RowSpacing = 0; ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1f));               // the map
        // Row 1 stays at zero height until OpenStreet sets it to StreetViewHeight, and CloseStreet
        // sets it back to zero.
        Rows.Add(GridLength.Pixels(0f));             // the street view strip, zero when closed
        Rows.Add(GridLength.Auto);                   // the notice strip
        Columns.Add(GridLength.Star(1f));
        Columns.Add(GridLength.Auto);                // the side pane's column
        SidePane = new MapSidePane(Panel);
        Add(Map, 0, 0, 1, 1);
        // The button shares the map's cell, so it floats over the map's top-left corner.
        Add(StreetViewButton, 0, 0, 1, 1);
        Add(Street, 1, 0, 1, 1);
        Add(_notice, 2, 0, 1, 1);
        // The side pane spans all three rows in the second column.
        Add(SidePane, 0, 1, 3, 1);
        Map.SelectionChanged += OnSelectionChanged;
        // An empty text means both the places store and the reference database are present.
        _notice.Text = service is null
            ? "No layers: this install composes no reference database, so counties, zone cells and road layers cannot be read. No places to pin: this install composes no places store."
            : !service.HasPins ? "No places to pin: this install composes no places store."
            : !service.HasLayers ? "No layers: this install composes no reference database, so counties, zone cells and road layers cannot be read."
            : "";
    }

    /// <summary>Below this width the layer panel collapses.</summary>
    public const float PanelCollapseBelow = 900f;

    void OnSelectionChanged(MapFeatureRef? selected)
    {
        // A cleared selection empties the pane with no title, kind or facts.
        if (selected is null) { SidePane.ShowSelection(null, "", "", Array.Empty<(string, string)>()); return; }
        var feature = Map.FindFeature(selected.Value.Id);
        var facts = (feature?.Fields ?? Array.Empty<MapField>()).Select(f => (f.Label, f.Value)).ToList();
        // The title falls back from tooltip to label to the raw id, so a feature the map can no
        // longer find still shows something.
        SidePane.ShowSelection(selected, feature?.Tooltip ?? feature?.Label ?? selected.Value.Id, KindWord(selected.Value.Kind), facts);
        if (_service is null) return;
        // The detail query runs only with a service. Working hands the task to the caller, and
        // with no subscriber it is never started.
        Working?.Invoke(DescribeAsync(selected.Value));
    }

    /// <summary>The sidebar's own words for a pin kind.</summary>
    public static string KindWord(string kind) => kind switch
    {
        "port" => "Port", "city" => "City", "terminal" => "Terminal",
        "county" => "County", "zcta" => "Postal code", "postal" => "Postal code", "road" => "Road",
        "water" => "Water", "state" => "State", "building" => "Building",
        _ => char.ToUpperInvariant(kind[0]) + kind[1..],
    };

    // One query on selection; failures leave the tooltip showing.
    async Task DescribeAsync(MapFeatureRef selected, CancellationToken ct = default)
    {
        var described = await _service!.DescribeAsync(selected.Kind, selected.Id, ct).ConfigureAwait(false);
        await Ui.SwitchTo();   // back on the frame thread
        // Drops the answer when it is empty or the user has since selected something else, so a
        // slow reply never overwrites a newer selection.
        if (described is null || SidePane.Selection.Selected != selected) return;
        var pane = SidePane.Selection;
        var facts = new List<(string, string)>();
        facts.AddRange(described.Facts.Select(f => (f.Label, f.Value)));   // the detail list, placed beneath the tooltip
        // The described facts are merged into those already on the pane, and the pane's merged
        // list is what gets shown.
        pane.Merge(facts);
        SidePane.ShowSelection(selected, described.Title, KindWord(selected.Kind), SidePane.Selection.Facts.Facts);
    }

    public bool HasViewed { get; private set; }
    public GeoBounds? FirstView { get; set; }
    public Task RequeryAsync(CancellationToken ct = default) => LoadAsync(ct);

    async Task LoadAsync(CancellationToken ct = default)
    {
        if (_service is null) return;
        // Both queries finish on the pool before one switch to the frame thread, so Show sees pins
        // and holdings together.
        var pins = await _service.PinsAsync(ct).ConfigureAwait(false);
        var holdings = await _service.ZoneHoldingsAsync(ct).ConfigureAwait(false);
        await Ui.SwitchTo();   // back on the frame thread before the UI add below
        Show(pins, holdings);
    }

    public event Action<Task>? Working;   // the loads in flight, for the caller to track

    public MapPins Pins { get; private set; } = MapPins.Empty;

    public void Show(MapPins pins, IReadOnlyDictionary<string, IReadOnlyList<ZoneHolding>>? holdings = null)
    {
        // A null pin set throws here, before any layer is touched.
        ArgumentNullException.ThrowIfNull(pins);
        Pins = pins;
        // Every pin carries the field table its marker opens.
        Ports.Source = new MapFeatureList(pins.Ports.Select(p => new PointFeature(p.Locode, "port", new GeoPoint(p.Latitude, p.Longitude), PinGlyph.Anchor)
        {
            Label = p.Locode, MonoLabel = true, Tone = MapTone.CrumbTertiary,
            Tooltip = p.Caveat is null ? $"{p.Locode} · {p.Name}" : $"{p.Locode} · {p.Name} · {p.Caveat}",
            Fields = new MapField[]
            {
                new("LOCODE", p.Locode, true), new("Name", p.Name), new("Placed by", p.PlacedBy == "terminals" ? "its terminals" : p.PlacedBy == "locode" ? "its UN/LOCODE point (about a kilometre)" : "its city's point, not the port"),
            },
        }));
        Terminals.Source = new MapFeatureList(pins.Terminals.Select(t => new PointFeature(t.Id, "terminal", new GeoPoint(t.Latitude, t.Longitude), PinGlyph.Gate)
        {
            Label = t.Code.Length > 0 ? $"{t.PortLocode}·{t.Code}" : t.Name, MonoLabel = t.Code.Length > 0, Tone = MapTone.Highlight,
            Tooltip = (t.Code.Length > 0 ? $"{t.PortLocode}·{t.Code} · " : "") + t.Name,
            Fields = new MapField[] { new("Terminal", t.Name), new("Port", t.PortLocode, true) },
        }));
        // A set CitySource replaces the city pins built from the pin set.
        Cities.Source = CitySource ?? new MapFeatureList(pins.Cities.Select(c => new PointFeature(c.PlaceGeoid, "city", new GeoPoint(c.Latitude, c.Longitude), c.IsCdp ? PinGlyph.Dot : PinGlyph.Round)
        {
            Label = c.Name, Tone = MapTone.Primary,
            Tooltip = $"{c.Name}, {c.State}" + (c.IsCdp ? " · CDP" : ""),
            Fields = new MapField[] { new("City", c.Name), new("State", c.State) },
        }));
        // Null holdings leave the previous holdings in place rather than clearing the cells.
        if (_zoneCells is not null && holdings is not null) _zoneCells.Holdings = holdings;
        // Setting Holdings alone does not repaint, so the cells are redrawn here.
        Map.InvalidateFeatures();               // the page's own swap must repaint the cells under the pins
        // The opening view fits ports if there are any, else terminals, else cities, so a few
        // ports are not lost in a country-wide spread of cities.
        var points = pins.Ports.Count > 0 ? pins.Ports.Select(p => new GeoPoint(p.Latitude, p.Longitude))
            : pins.Terminals.Count > 0 ? pins.Terminals.Select(t => new GeoPoint(t.Latitude, t.Longitude))
            : pins.Cities.Select(c => new GeoPoint(c.Latitude, c.Longitude));
        // The first view is set once: FirstView, when set and not empty, wins over the pins, and
        // after that HasViewed stops later loads from moving the map off where the user has
        // panned.
        if (!HasViewed && FirstView is { IsEmpty: false } first) View(first); else if (!HasViewed && !GeoBounds.Of(points).IsEmpty) View(GeoBounds.Of(points));

        var notes = new List<string>();
        // With no pins at all, a missing places store is the reason given, else the prompt to add
        // a port.
        if (!pins.Any)
            notes.Add(_service is { HasPins: false } ? "No places to pin: this install composes no places store." : "No ports yet. Add a port from the catalogue; the map opens on your ports.");
        else if (pins.Ports.Count == 0) notes.Add("No ports yet. Add a port from the catalogue; the map opens on your ports.");
        if (_service is { HasLayers: false }) notes.Add("No layers: this install composes no reference database, so counties, zone cells and road layers cannot be read.");
        notes.AddRange(pins.Notes);
        _notice.Text = string.Join("  ", notes);
        // An empty notice is hidden so it takes no row height.
        _notice.IsVisible = _notice.Text.Length > 0;
    }

    /// <summary>Fits the bounds as closely as the integer zoom allows, from 12 down to 5, and never
    /// coarser than 5. A single point opens at city detail (11).</summary>
    public void View(GeoBounds bounds)
    {
        HasViewed = true;
        Map.Center = bounds.Center;
        // Bounds narrower than 1e-6 degrees both ways count as one point, which would otherwise
        // run the fit loop to 12 and drop to the 5 fallback.
        if (bounds.North - bounds.South < 1e-6 && bounds.East - bounds.West < 1e-6) { Map.Zoom = SinglePinZoom; return; }   // one point: city detail, not a whole-country view
        // Before the first layout the map has no size, so the fit uses a 960 × 600 frame instead.
        var (w, h) = Map.Bounds.Width > 0 && Map.Bounds.Height > 0 ? (Map.Bounds.Width, Map.Bounds.Height) : (960f, 600f);
        const float pad = 48f;
        // Tries the closest zoom first and takes the first that fits. With the 960 × 600 frame and
        // 48 px padding, the bounds must project within 912 × 552 px.
        for (int z = 12; z >= 5; z--)
        {
            var (nx, ny) = WebMercator.Project(new GeoPoint(bounds.North, bounds.West), z);
            var (sx, sy) = WebMercator.Project(new GeoPoint(bounds.South, bounds.East), z);
            if (Math.Abs(sx - nx) <= w - pad && Math.Abs(sy - ny) <= h - pad) { Map.Zoom = z; return; }
        }
        // Nothing fits even at 5, so the view stays at 5 and the bounds overflow the frame.
        Map.Zoom = 5.0;
    }

    const double DefaultZoom = 9.0;
    const double SinglePinZoom = 11.0;     // city detail
    public const double LineLayerMinZoom = 6.0;
    public const double PointLayerMinZoom = 9.0;
    public const double CityMinZoom = 8.0;
    public const string Attribution = "Counties and ZCTAs: US Census Bureau TIGER · Roads: FHWA, FMCSA, FRA, BTS NTAD, FDOT";

    public override void Layout() => base.Layout();

    /// <summary>The street view button's text while the street view is closed.</summary>
    public const string OpenStreetView = "Street view";
    /// <summary>The street view button's text while the street view is open.</summary>
    public const string CloseStreetView = "Close street view";
    /// <summary>Pixels of height the street view takes when it opens.</summary>
    public const float StreetViewHeight = 320f;
    /// <summary>How far the eye moves before the street view loads again.</summary>
    public const double StreetReloadMetres = 150d;

    /// <summary>The street view, hidden until opened.</summary>
    public StreetView Street { get; }
    /// <summary>Opens and closes the street view.</summary>
    public Button StreetViewButton { get; }
    public bool IsStreetViewOpen { get; private set; }
    /// <summary>The buildings and roads last loaded for the street view.</summary>
    public StreetScene Scene { get; private set; } = StreetScene.Empty;
    /// <summary>
    /// 1609.344 m to the mile: 0.1 mile is about 161 m, just past the 150 m reload distance.
    /// </summary>
    static double MetresBetween(GeoPoint a, GeoPoint b) => ServiceAreaService.MilesBetween(a.Latitude, a.Longitude, b.Latitude, b.Longitude) * 1609.344;

    public void OpenStreet()
    {
        IsStreetViewOpen = true;
        StreetViewButton.Text = CloseStreetView;
        Street.IsVisible = true;
        Rows[1] = GridLength.Pixels(StreetViewHeight);
        // Opens over the map's centre, facing north.
        Street.Camera = Street.Camera with { At = Map.Center, Bearing = 0 };
        MoveEye(Map.Center);
    }

    public void CloseStreet()
    {
        IsStreetViewOpen = false;
        StreetViewButton.Text = OpenStreetView;
        Street.IsVisible = false;
        Rows[1] = GridLength.Pixels(0f);
        // Closing removes the eye marker from the map.
        Map.Highlight = null;
    }

    /// <summary>The eye moved. The map marks the spot, and the buildings and roads around it load.</summary>
    public void MoveEye(GeoPoint at)
    {
        Street.Camera = Street.Camera with { At = at };
        Map.Highlight = at;
        // With no service composed there is nothing to fetch.
        if (_service is not null)
            Working?.Invoke(LoadStreetAsync(at));
    }

    /// <summary>The street view was panned: the marker follows, and the scene reloads once the eye has
    /// moved past the reload distance.</summary>
    void OnStreetViewChanged()
    {
        if (!IsStreetViewOpen) return;
        var at = Street.Camera.At;
        // The map marker tracks every move, while the reload waits for the distance check below.
        Map.Highlight = at;   // the marker follows a drag, even inside the reload margin
        // Distance is measured from where the last scene was loaded, not from the last drag event,
        // so small pans add up until they pass 150 m.
        if (_service is null || MetresBetween(Scene.At, at) <= StreetReloadMetres) return;
        Working?.Invoke(LoadStreetAsync(at));
    }

    async Task LoadStreetAsync(GeoPoint at)
    {
        var scene = await StreetSceneSource.LoadAsync(_service!, at, CancellationToken.None).ConfigureAwait(false);
        await Ui!.SwitchTo();
        // The street view closed with this query in flight: nothing to hand it to.
        if (!IsStreetViewOpen) return;
        Scene = scene;
        Street.Buildings.Clear();
        Street.Buildings.AddRange(scene.Buildings);
        Street.Roads.Clear();
        Street.Roads.AddRange(scene.Roads);
        Street.Label = $"{scene.Buildings.Count} buildings · {scene.Roads.Count} road segments within {400d:0} m";
    }
}
