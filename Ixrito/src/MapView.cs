using System.Linq;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A map of the world, Web Mercator: slippy-map zoom levels, drawn from cached raster tiles
/// beneath the layers when there are any and the picture is free.
///
/// The view keeps two numbers — <see cref="Center"/> and a fractional <see cref="Zoom"/> — and
/// every screen point is a direct function of them. A drag grabs a point and keeps it under the
/// cursor; the wheel zooms at the cursor.
///
/// Each layer keeps its own style and visibility, and a hidden layer is neither drawn nor hit.
/// Labels are collected during the pass and drawn after it, so no later layer covers them, and a
/// label that would overlap one already placed is skipped.
/// </summary>
public class MapView : UiElement
{
    public const double DefaultMinZoom = 5;
    public const double DefaultMaxZoom = 20;
    public const float PinHitRadius = 8f;
    public const float LineHitTolerance = 4f;
    public const float DragThreshold = 4f;
    public const float ChromeInset = 12f;
    /// <summary>
    /// Room a line label needs on its stretch beyond its own width (px).
    /// </summary>
    public const float LineLabelMargin = 8f;
    /// <summary>
    /// How far apart two line labels with the same text must be (px).
    /// </summary>
    public const float LineLabelRepeatDistance = 320f;
    /// <summary>
    /// How long the view must sit at a new zoom/centre/bounds before features are fetched for it.
    /// Camera moves mid-flight are cancelled and re-issued rather than queued up.
    /// </summary>
    public const float FetchDebounceSeconds = 0.15f;
    public double MinZoom { get; set; } = DefaultMinZoom;
    public double MaxZoom { get; set; } = DefaultMaxZoom;

    private GeoPoint _center = new(26.15, -80.45);
    private double _zoom = 8;

    /// <summary>
    /// Any change to the camera — pan, zoom, wheel, bounds fit — fires this.
    /// </summary>
    public event System.Action? ViewChanged;

    public List<MapLayer> Layers { get; } = [];

    /// <summary>
    /// The layers in the order they are drawn, lowest first: route layers move together to just
    /// below the first point layer, or to the top when there is none.
    /// </summary>
    public IReadOnlyList<MapLayer> DrawOrder
    {
        get
        {
            if (!Layers.Any(l => l is RouteLayer)) return Layers;
            var ordered = Layers.Where(l => l is not RouteLayer).ToList();
            var point = ordered.FindIndex(l => l is PointLayer);
            ordered.InsertRange(point < 0 ? ordered.Count : point,
                Layers.OfType<RouteLayer>());
            return ordered;
        }
    }

    /// <summary>
    /// The raster basemap, drawn beneath the layers. With it off, the background colour shows.
    /// </summary>
    public RasterTileLayer Tiles { get; } = new();

    public ITileSource TileSource { get => Tiles.Source; set => Tiles.Source = value; }

    /// <summary>
    /// Draws the + / − zoom buttons in the top-right corner. Never drawn when
    /// <see cref="IsReadOnly"/>.
    /// </summary>
    [System.ComponentModel.Description("Draws the + / − zoom buttons in the top-right corner. Never drawn when IsReadOnly.")]
    public bool ShowZoomButtons { get; set; } = true;

    /// <summary>
    /// Draws the scale bar in the bottom-left corner: the largest round distance (mi, or ft below
    /// a tenth of a mile) that fits 100 px.
    /// </summary>
    [System.ComponentModel.Description("Draws the scale bar in the bottom-left corner: the largest round distance (mi, or ft below a tenth of a mile) that fits 100 px.")]
    public bool ShowScaleBar { get; set; } = true;

    public MapView() { IsFocusable = false; }

    /// <summary>
    /// Credit for the data drawn ("Counties: US Census Bureau TIGER"), in the bottom-right
    /// corner. A tile source's attribution is added to it whenever tiles are on.
    /// </summary>
    [System.ComponentModel.Description("Credit for the data drawn (\"Counties: US Census Bureau TIGER\"), in the bottom-right corner. A tile source's attribution is added to it whenever tiles are on.")]
    public string? Attribution { get; set; }

    /// <summary>
    /// A picture of a place, not a place to act (the blade's mini-map): no pan, zoom, hover or
    /// selection.
    /// </summary>
    [System.ComponentModel.Description("A picture of a place, not a place to act (the blade's mini-map): no pan, zoom, hover or selection.")]
    public bool IsReadOnly { get; set; }

    /// <summary>A point marked with an accent ring.</summary>
    public GeoPoint? Highlight { get; set; }

    public GeoPoint Center
    {
        get => _center;
        set
        {
            // Mercator's latitude limit: the latitude at which the projected world is exactly
            // square, so clamping here keeps every centre projectable and the y coordinate finite.
            double latitude = Math.Clamp(value.Latitude,
                -85.0511287798066, 85.0511287798066);
            var normalized = new GeoPoint(latitude, Math.Clamp(value.Longitude, -180, 180));
            // An unchanged centre fires no ViewChanged, so setting the same point every frame
            // costs nothing downstream.
            if (normalized == _center) return;
            _center = normalized;
            ViewChanged?.Invoke();
        }
    }

    /// <summary>
    /// The zoom level, fractional, clamped to <see cref="MinZoom"/>–<see cref="MaxZoom"/>.
    /// Integer levels are tile-aligned; the wheel and the + / − buttons move one level.
    /// </summary>
    [System.ComponentModel.Description("The zoom level, fractional, clamped to MinZoom–MaxZoom. Integer levels are tile-aligned; the wheel and the + / − buttons move one level.")]
    public double Zoom
    {
        get => _zoom;
        set
        {
            // Values outside MinZoom–MaxZoom are clamped, not rejected; an equal result is a no-op
            // and fires nothing.
            double z = Math.Clamp(value, MinZoom, MaxZoom);
            if (z == _zoom) return;
            _zoom = z;
            ViewChanged?.Invoke();
        }
    }

    // -- Selection (owned by the window, drawn by this view) ---------------

    /// <summary>
    /// The feature the window has selected (drawn with an accent halo); firing
    /// <see cref="SelectionChanged"/> on change so the window can mirror it.
    /// </summary>
    private MapFeatureRef? _selected;
    public MapFeatureRef? SelectedFeature
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            SelectionChanged?.Invoke(value);
        }
    }
    public event System.Action<MapFeatureRef?>? SelectionChanged;

    /// <summary>A click on the map (not a drag, not a zoom button), with the point it landed on.</summary>
    public event System.Action<GeoPoint>? Clicked;

    /// <summary>The feature under the pointer right now, or null.</summary>
    public MapFeature? HoveredFeature { get; private set; }

    // -- Projection ---------------------------------------------------------

    public SKPoint Project(GeoPoint p)
    {
        (double x, double y) = WebMercator.Project(p, _zoom);
        (double cx, double cy) = WebMercator.Project(_center, _zoom);
        // Both the point and the centre are projected at the same zoom, so only their difference
        // matters and the absolute world pixel size never reaches the float cast.
        return new SKPoint((float)(x - cx + Bounds.MidX), (float)(y - cy + Bounds.MidY));
    }

    public GeoPoint Unproject(SKPoint screen)
    {
        (double cx, double cy) = WebMercator.Project(_center, _zoom);
        // Inverse of Project: shift the screen point back into world pixels around the centre,
        // then unproject at the current zoom.
        return WebMercator.Unproject(screen.X - Bounds.MidX + cx, screen.Y - Bounds.MidY + cy, _zoom);
    }

    /// <summary>The geographic rectangle currently on screen — what a feature source must supply.</summary>
    public GeoBounds ViewportBounds
    {
        get
        {
            // Screen top-left is the bounds' north-west, and bottom-right its south-east.
            GeoPoint nw = Unproject(new SKPoint(Bounds.Left, Bounds.Top));
            GeoPoint se = Unproject(new SKPoint(Bounds.Right, Bounds.Bottom));
            // GeoBounds takes west, south, east, north: the north-west corner supplies west and
            // north, the south-east corner south and east.
            return new GeoBounds(nw.Longitude, se.Latitude, se.Longitude, nw.Latitude);
        }
    }

    /// <summary>Fit a geographic rectangle into the view, centred, with <paramref name="padding"/> px of margin.</summary>
    public void FitToBounds(GeoBounds bounds, float padding = 24)
    {
        // An empty rectangle or a view not yet laid out leaves the camera untouched rather than
        // dividing by a zero size.
        if (bounds.IsEmpty || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        (double lx, double ty) = WebMercator.Project(new GeoPoint(bounds.North, bounds.West), 0);
        (double rx, double by) = WebMercator.Project(new GeoPoint(bounds.South, bounds.East), 0);
        float w = Math.Max(1, Bounds.Width - 2 * padding), h = Math.Max(1, Bounds.Height - 2 * padding);
        // A single point (zero width or height) would give log2 of infinity; the 1e-9 floor turns
        // it into a very large zoom that the Zoom setter then clamps to MaxZoom.
        double worldW = Math.Max(rx - lx, 1e-9), worldH = Math.Max(by - ty, 1e-9);
        // At zoom 0 the world is one unit wide in these coordinates, and each level doubles it, so
        // log2(screen / world) is the level that fits; the smaller of the two fits both axes.
        Zoom = Math.Min(Math.Log2(w / worldW), Math.Log2(h / worldH));
        // The middle is taken in projected space, not in degrees, so the rectangle lands centred
        // on screen even where Mercator stretches latitude.
        Center = WebMercator.Unproject((lx + rx) / 2, (ty + by) / 2, 0);
    }

    /// <summary>
    /// Zoom <paramref name="levels"/> more (positive = in), keeping the point under
    /// <paramref name="anchor"/> still — the wheel's behaviour, clamped at the level limits.
    /// </summary>
    public void ZoomAt(SKPoint anchor, double levels)
    {
        // The geographic point under the anchor is captured before the zoom changes; projecting it
        // again afterwards shows how far it drifted, and the pan moves it back under the anchor.
        GeoPoint fixedPoint = Unproject(anchor);
        // Clamping in the Zoom setter means the level actually reached may be less than asked;
        // measuring the drift after the fact keeps the anchor fixed either way.
        Zoom = _zoom + levels;
        SKPoint drifted = Project(fixedPoint);
        PanBy(anchor.X - drifted.X, anchor.Y - drifted.Y);
    }

    /// <summary>
    /// The 1e-9 slack absorbs rounding, so a zoom a hair under the limit still counts as at the
    /// limit and the button greys out.
    /// </summary>
    public bool CanZoomIn => _zoom < MaxZoom - 1e-9;
    public bool CanZoomOut => _zoom > MinZoom + 1e-9;

    /// <summary>One whole zoom level in — the + button: the next level up from wherever the wheel left the view.</summary>
    public void ZoomIn() => Zoom = Math.Floor(_zoom + 1e-9) + 1;

    /// <summary>One whole zoom level out — the − button.</summary>
    public void ZoomOut() => Zoom = Math.Ceiling(_zoom - 1e-9) - 1;

    /// <summary>
    /// Dragging the map right by dx moves the centre left in world pixels, hence the subtraction.
    /// </summary>
    public void PanBy(float dx, float dy)
    {
        // A zero move returns early so no ViewChanged fires for it.
        if (dx == 0 && dy == 0) return;
        (double cx, double cy) = WebMercator.Project(_center, _zoom);
        Center = WebMercator.Unproject(cx - dx, cy - dy, _zoom);
    }

    // -- Features from sources ---------------------------------------------

    private readonly Dictionary<MapLayer, LayerFetch> _fetches = [];

    /// <summary>Fired (once) when a layer's source has finished fetching a fresh answer.</summary>
    public event System.Action<MapLayer>? FeaturesArrived;

    /// <summary>Fired when a layer's fetch faults — the remembered features stay on screen.</summary>
    public event System.Action<MapLayer, System.Exception>? FeaturesFailed;

    /// <summary>
    /// True while any layer has a fetch in flight — the short window between the camera coming
    /// to rest and the features arriving, when the map shows the previous answer.
    /// </summary>
    public bool IsLoadingFeatures => _fetches.Values.Any(f => f.InFlight != null);

    /// <summary>
    /// Forget what each layer last drew, so the next frame asks its source again.
    /// Features stay on screen until the answer lands.
    /// </summary>
    public void InvalidateFeatures()
    {
        foreach (var fetch in _fetches.Values) fetch.DrawnKey = null;
    }

    /// <summary>How many of a layer's loaded features lie in the current viewport.</summary>
    public int CountInView(MapLayer layer) => FeaturesOf(layer).Count;

    /// <summary>
    /// The features <paramref name="layer"/> draws now, kept in step with the camera and with
    /// the source. A fetch waits until the view has been still for
    /// <see cref="FetchDebounceSeconds"/> (a source that answers at once is asked every time);
    /// until it answers, the previous answer stays on screen.
    /// </summary>
    public IReadOnlyList<MapFeature> FeaturesOf(MapLayer layer)
    {
        // A layer whose source was swapped starts a fresh fetch record; the old one is cancelled
        // so its late answer can't overwrite features from the new source.
        if (!_fetches.TryGetValue(layer, out var fetch) || !ReferenceEquals(fetch.Source, layer.Source))
        {
            fetch?.Cancel();
            _fetches[layer] = fetch = new LayerFetch(layer.Source);
        }

        // The key is the visible rectangle plus the zoom; two frames with the same key need no new
        // request.
        var key = (ViewportBounds, _zoom);
        // A landed (or already requested) answer is handed over untouched, so redrawing the same
        // viewport is an Equals on two rectangles rather than a new request.
        if (fetch.DrawnKey is { } drawn && drawn == key
            || fetch.InFlight != null && fetch.InFlightKey == key)
            return fetch.Features;

        // A new key restarts the stillness timer; the same key seen again lets StillFor keep
        // counting in Update.
        if (!(fetch.WantedKey is { } wanted && wanted == key))
        {
            fetch.WantedKey = key;
            fetch.StillFor = 0;
        }
        // The very first request for a layer goes out at once, as does every request to an instant
        // source; otherwise the view must have been still for FetchDebounceSeconds.
        if (fetch.DrawnKey == null && fetch.InFlight == null || fetch.AnswersAtOnce
            || fetch.StillFor >= FetchDebounceSeconds)
            Ask(fetch, key);
        return fetch.Features;
    }

    private static void Ask(LayerFetch fetch, (GeoBounds Bounds, double Zoom) key)
    {
        // Any request already in flight is cancelled and moved to Abandoned before a new one
        // starts, so at most one answer per layer is awaited.
        fetch.Cancel();
        var cts = new System.Threading.CancellationTokenSource();
        var task = fetch.Source.FeaturesInAsync(key.Bounds, key.Zoom, cts.Token);
        // A task already finished is read inline; faulted or cancelled tasks fall through and are
        // tracked like any pending fetch, so Update reports their failure.
        if (task.IsCompletedSuccessfully)
        {
            // An answer that is there at once is not a fetch at all: it is drawn now, and the
            // source is asked again on the next move without waiting for the view to settle.
            cts.Dispose();
            fetch.Features = task.Result;
            fetch.DrawnKey = key;
            fetch.AnswersAtOnce = true;
            return;
        }
        fetch.AnswersAtOnce = false;
        fetch.InFlight = task;
        fetch.InFlightKey = key;
        fetch.Cts = cts;
    }

    public override void Update(float deltaSeconds)
    {
        // Events are collected and raised after the loop, so a handler that touches FeaturesOf
        // (and so _fetches) cannot change the dictionary mid-enumeration.
        List<(MapLayer Layer, System.Exception? Faulted)>? arrived = null;
        foreach (var (layer, fetch) in _fetches)
        {
            // Time is added to every layer each frame; FeaturesOf resets it whenever the wanted
            // key changes, which is what makes it a "still for" timer.
            fetch.StillFor += deltaSeconds;
            // Sweep abandoned fetches that have finished: observe their exceptions, drop them.
            fetch.Abandoned.RemoveAll(Observed);
            var task = fetch.InFlight;
            if (task == null || !task.IsCompleted) continue;
            // The key saved when the request was issued, not the current view: the answer is
            // recorded for what was actually asked.
            var key = fetch.InFlightKey;
            fetch.InFlight = null;
            fetch.Cts?.Dispose();
            fetch.Cts = null;
            if (task.IsCompletedSuccessfully)
            {
                fetch.Features = task.Result;
                fetch.DrawnKey = key;
                (arrived ??= []).Add((layer, null));
            }
            else if (task.IsFaulted)
            {
                // A cancelled task is neither successful nor faulted, so it is dropped silently;
                // only real faults reach FeaturesFailed, and the previous features stay drawn.
                var failure = task.Exception?.GetBaseException();
                if (failure != null) (arrived ??= []).Add((layer, failure));
            }
        }
        foreach (var (layer, failure) in arrived ?? [])
            if (failure == null) FeaturesArrived?.Invoke(layer);
            else FeaturesFailed?.Invoke(layer, failure);

        Tiles.Update(deltaSeconds);
        base.Update(deltaSeconds);
    }

    /// <summary>True once a finished task's result has been read (its exception, if any, taken).</summary>
    private static bool Observed(System.Threading.Tasks.Task task)
    {
        if (!task.IsCompleted) return false;
        // Reading Exception marks a faulted task's exception as observed, so
        // TaskScheduler.UnobservedTaskException is not raised for it later.
        _ = task.Exception; // observe, so an abandoned task never trips a stray-exception host
        return true;
    }

    /// <summary>One layer's collection query: what is drawn, and whether an answer is on its way.</summary>
    private sealed class LayerFetch(IMapFeatures source)
    {
        public IReadOnlyList<MapFeature> Features = [];
        /// <summary>
        /// Null means nothing has landed yet (or InvalidateFeatures cleared it); FeaturesOf then
        /// asks without waiting for the debounce.
        /// </summary>
        public (GeoBounds Bounds, double Zoom)? DrawnKey;
        public (GeoBounds Bounds, double Zoom)? WantedKey;
        public float StillFor;
        public bool AnswersAtOnce;
        public System.Threading.Tasks.Task<IReadOnlyList<MapFeature>>? InFlight;
        /// <summary>
        /// Only meaningful while InFlight is non-null.
        /// </summary>
        public (GeoBounds Bounds, double Zoom) InFlightKey;
        public System.Threading.CancellationTokenSource? Cts;
        public readonly List<System.Threading.Tasks.Task> Abandoned = [];

        public IMapFeatures Source { get; } = source;

        public void Cancel()
        {
            if (Cts != null)
            {
                Cts.Cancel();
                Cts.Dispose();
                Cts = null;
            }
            // The cancelled task is kept, not forgotten, so Update can observe it once it
            // completes.
            if (InFlight != null) Abandoned.Add(InFlight);
            InFlight = null;
        }
    }

    // -- Hit testing --------------------------------------------------------

    private bool Shows(MapLayer layer) => layer.IsVisible && _zoom >= layer.MinZoom;

    /// <summary>Topmost feature under the point, searching from the last-drawn layer down.</summary>
    public MapFeature? FeatureAt(SKPoint screen)
    {
        if (!Bounds.Contains(screen)) return null;
        var ordered = DrawOrder;
        // Walking the draw order backwards returns the topmost feature first, matching what the
        // eye sees on screen.
        for (int i = ordered.Count - 1; i >= 0; i--)
        {
            var layer = ordered[i];
            // Hidden layers, layers below their MinZoom and non-interactive layers are never hit.
            if (!Shows(layer) || !layer.IsInteractive) continue;
            var features = FeaturesOf(layer);
            switch (layer)
            {
                case PointLayer:
                {
                    MapFeature? best = null;
                    // Squared distances throughout avoid a square root; a pin counts only within
                    // PinHitRadius, and the nearest pin in the layer wins.
                    float bestDist = PinHitRadius * PinHitRadius;
                    foreach (var f in features)
                    {
                        if (f is not PointFeature pin) continue;
                        SKPoint s = Project(pin.Location);
                        float d = (s.X - screen.X) * (s.X - screen.X) + (s.Y - screen.Y) * (s.Y - screen.Y);
                        if (d <= bestDist) { bestDist = d; best = pin; }
                    }
                    if (best != null) return best;
                    break;
                }
                case LineLayer lineLayer:
                    // Lines are searched last to first because later features in a layer draw on
                    // top.
                    for (int j = features.Count - 1; j >= 0; j--)
                        if (features[j] is LineFeature line)
                        {
                            // Thick lines are hit anywhere on their drawn width plus a pixel, thin
                            // ones within at least LineHitTolerance.
                            float tol = Math.Max(LineHitTolerance,
                                (line.Style ?? lineLayer.Style).WidthAt(_zoom) / 2 + 1);
                            if (NearPolyline(line.Points, screen, tol)) return line;
                        }
                    break;
                case PolygonLayer:
                    for (int j = features.Count - 1; j >= 0; j--)
                        if (features[j] is PolygonFeature area && Contains(area, screen))
                            return area;
                    break;
            }
        }
        return null;
    }

    /// <summary>
    /// The feature with <paramref name="id"/>, from whichever source holds it — a layer's current
    /// answer, or a custom source holding the id in a <see cref="MapFeatureList"/>. Null when
    /// neither has it.
    /// </summary>
    public MapFeature? FindFeature(string id)
    {
        // Layers' current answers are searched first, then whole custom lists, so a feature
        // outside the viewport can still be found in a MapFeatureList.
        foreach (var layer in Layers)
        {
            var drawn = FeaturesOf(layer).FirstOrDefault(f => f.Id == id);
            if (drawn != null) return drawn;
        }
        foreach (var layer in Layers)
            if (layer.Source is MapFeatureList custom)
            {
                var listed = custom.All.FirstOrDefault(f => f.Id == id);
                if (listed != null) return listed;
            }
        return null;
    }

    /// <summary>
    /// Selects and frames the feature with <paramref name="id"/>. The map centres on the
    /// feature's <see cref="CentreOf"/> centre, or on <paramref name="at"/> when given; at
    /// <paramref name="zoom"/> when given. The selection is set even when the feature is not
    /// found, with <paramref name="kind"/> as its kind.
    /// </summary>
    public void FocusFeature(string id, GeoPoint? at = null, double? zoom = null, string? kind = null)
    {
        MapFeature? feature = FindFeature(id);
        // Zoom is set before the centre so the centre is clamped and applied at the final level.
        if (zoom is { } level) Zoom = level;
        if ((at ?? (feature == null ? null : CentreOf(feature))) is { } centre) Center = centre;
        // The selection is recorded even for an id not found; the kind falls back to the given
        // kind, then to an empty string.
        SelectedFeature = new MapFeatureRef(id, feature?.Kind ?? kind ?? "");
    }

    /// <summary>
    /// Where a feature is framed from: a point's own location, the middle of a line's or polygon's
    /// bounds otherwise.
    /// </summary>
    private static GeoPoint CentreOf(MapFeature f) => f is PointFeature pin
        ? pin.Location
        : new GeoPoint((f.Bounds.South + f.Bounds.North) / 2, (f.Bounds.West + f.Bounds.East) / 2);

    private bool NearPolyline(IReadOnlyList<GeoPoint> points, SKPoint s, float tol)
    {
        for (int i = 0; i + 1 < points.Count; i++)
            if (MapGeometry.DistanceToSegment(s, Project(points[i]), Project(points[i + 1])) <= tol) return true;
        return false;
    }

    private bool Contains(PolygonFeature f, SKPoint s)
    {
        GeoPoint g = Unproject(s);
        // The cheap bounding-box test rejects most polygons before the ring test runs.
        return f.Bounds.Contains(g) && MapGeometry.Contains(f.Rings, g);
    }

    // -- Zoom buttons (top-right corner, maps' convention) ------------------

    public SKRect ZoomInButtonBounds => ButtonsShown
        ? SKRect.Create(Bounds.Right - ChromeInset - 28, Bounds.Top + ChromeInset, 28, 28)
        : SKRect.Empty;
    public SKRect ZoomOutButtonBounds => ButtonsShown
        ? SKRect.Create(Bounds.Right - ChromeInset - 28, Bounds.Top + ChromeInset + 28, 28, 28)
        : SKRect.Empty;

    /// <summary>
    /// Below 80 px in either direction the buttons are hidden and their bounds are empty, so clicks
    /// and hover never land on them.
    /// </summary>
    private bool ButtonsShown => ShowZoomButtons && !IsReadOnly && Bounds.Width >= 80 && Bounds.Height >= 80;

    /// <summary>
    /// The scale bar at the current latitude: the largest round distance (1, 2 or 5 × 10ⁿ, in
    /// mi — or ft once under a tenth of one) whose width is at most <see cref="ScaleBarMaxWidth"/> px.
    /// </summary>
    public const float ScaleBarMaxWidth = 100;
    public (string Label, float Width) ScaleBar
    {
        get
        {
            // Mercator scale varies with latitude, so the bar is measured at the centre's latitude
            // and is only exact there.
            double metresPerPixel = WebMercator.MetresPerPixel(_center.Latitude, _zoom);
            double miles = ScaleBarMaxWidth * metresPerPixel / WebMercator.MetresPerMile;
            // From a tenth of a mile up the bar reads in miles; below it, feet, so a short bar
            // never reads as 0 mi.
            if (miles >= 0.1)
            {
                double round = RoundDown(miles);
                return ($"{round.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} mi",
                    (float)(round * WebMercator.MetresPerMile / metresPerPixel));
            }
            // The foot count is rounded down to 1, 2 or 5 × 10ⁿ; the width is then that many feet
            // in pixels, at most ScaleBarMaxWidth.
            double feet = RoundDown(miles * WebMercator.FeetPerMile);
            return ($"{feet.ToString("0", System.Globalization.CultureInfo.InvariantCulture)} ft",
                (float)(feet * WebMercator.MetresPerFoot / metresPerPixel));
        }
    }

    /// <summary>The largest 1, 2 or 5 × 10ⁿ that is ≤ <paramref name="value"/> (≥ 1).</summary>
    internal static double RoundDown(double value)
    {
        // Example: 370 → magnitude 100, leading 3.7 → 2 × 100 = 200. A value below 1 still works
        // (0.37 → 0.2), but zero or negative gives a non-finite magnitude.
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
        double leading = value / magnitude;
        return (leading >= 5 ? 5 : leading >= 2 ? 2 : 1) * magnitude;
    }

    // -- Input --------------------------------------------------------------

    private SKPoint? _pressAt;
    private SKPoint _lastDrag;
    private bool _dragging;
    private int _pressedButton; // 1 = zoom in, -1 = zoom out

    protected internal override void OnPointerDown(PointerEvent e)
    {
        if (IsReadOnly || e.Button != PointerButton.Left) return;
        // A press on a zoom button is remembered as that button; the action waits for the release,
        // and the press never pans.
        _pressedButton = ZoomInButtonBounds.Contains(e.Position) ? 1
            : ZoomOutButtonBounds.Contains(e.Position) ? -1 : 0;
        _pressAt = e.Position;
        _lastDrag = e.Position;
        _dragging = false;
    }

    private SKPoint? _pointer;

    protected internal override void OnPointerMove(PointerEvent e)
    {
        _pointer = e.Position;
        if (IsReadOnly) return;
        if (_pressAt is { } press && _pressedButton == 0)
        {
            // Movement under DragThreshold counts as a click, not a drag, so a slightly shaky
            // click still selects.
            if (!_dragging && SKPoint.Distance(press, e.Position) >= DragThreshold) _dragging = true;
            if (_dragging)
            {
                // Each move pans by the distance since the last move, so the grabbed point stays
                // under the cursor.
                PanBy(e.Position.X - _lastDrag.X, e.Position.Y - _lastDrag.Y);
                _lastDrag = e.Position;
                Cursor = CursorType.Hand;
            }
        }
        else UpdateHover(e.Position);
    }

    protected internal override void OnPointerUp(PointerEvent e)
    {
        if (IsReadOnly || _pressAt is not { } press) return;
        int button = _pressedButton;
        bool wasDrag = _dragging;
        _pressAt = null;
        _pressedButton = 0;
        _dragging = false;

        // A button acts only if released over the same button it was pressed on; sliding off
        // cancels it.
        if (button == 1 && ZoomInButtonBounds.Contains(e.Position))
        {
            ZoomIn();
            return;
        }
        if (button == -1 && ZoomOutButtonBounds.Contains(e.Position))
        {
            ZoomOut();
            return;
        }
        // A press that began on a button, or any drag, ends here without selecting or raising
        // Clicked.
        if (button != 0 || wasDrag) return;
        // A click on empty map clears the selection, since FeatureAt then returns null.
        SelectedFeature = FeatureAt(e.Position)?.Ref;
        UpdateHover(e.Position);
        Clicked?.Invoke(Unproject(e.Position));
    }

    protected internal override void OnPointerLeave()
    {
        _pointer = null;
        HoveredFeature = null;
        Tooltip = null;
    }

    protected internal override bool OnScroll(float delta, float horizontalDelta, KeyModifiers modifiers)
    {
        if (IsReadOnly || delta == 0) return false;
        // Without a known pointer inside the view (e.g. a scroll before any move) the wheel zooms
        // about the centre.
        SKPoint anchor = _pointer is { } p && Bounds.Contains(p) ? p : new SKPoint(Bounds.MidX, Bounds.MidY);
        // A fast wheel can report several notches at once; clamping keeps each scroll event to at
        // most one level.
        ZoomAt(anchor, Math.Clamp(delta, -1f, 1f));
        return true;
    }

    private void UpdateHover(SKPoint at)
    {
        bool over = ZoomInButtonBounds.Contains(at) || ZoomOutButtonBounds.Contains(at);
        MapFeature? feature = over ? null : FeatureAt(at);
        HoveredFeature = feature;
        bool zoomHovered = ZoomInButtonBounds.Contains(at) && CanZoomIn || ZoomOutButtonBounds.Contains(at) && CanZoomOut;
        // Over a button the tooltip names its action, or the limit reached when the button is
        // greyed.
        Tooltip = over ? (ZoomInButtonBounds.Contains(at) ? CanZoomIn ? "Zoom in" : "Closest zoom" : CanZoomOut ? "Zoom out" : "Farthest zoom")
            : feature is { Fields.Count: > 0 } ? null // the hover card carries the feature
            : feature?.Tooltip ?? feature?.Label;
        Cursor = feature != null || zoomHovered ? CursorType.Hand : CursorType.Arrow;
    }

    // -- Drawing ------------------------------------------------------------

    /// <summary>
    /// Font size for map labels.
    /// </summary>
    public const float LabelFontSize = 11;
    public const float ScaleFontSize = 10.5f;
    public const float AttributionFontSize = 10;
    public const float SelectionRingRadius = 10f;
    public const float HighlightRingRadius = 16f;
    public const float HatchSpacing = 6f;

    /// <summary>
    /// A label to draw once every layer has had its say, so a later layer cannot cover it.
    /// </summary>
    private readonly record struct PendingLabel(
        string Text, float X, float Y, bool Mono, bool Muted, int Layer, bool Selected,
        bool Centered = false, float Angle = 0, float RunLength = float.PositiveInfinity);

    /// <summary>Shared dash effects by their intervals, so each different dash is one object.</summary>
    private static readonly Dictionary<string, SKPathEffect> Dashes = [];

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        SKRect viewport = Bounds;
        canvas.Save();
        try
        {
            // Everything, including labels and chrome, is clipped to the view so nothing spills
            // into neighbouring elements.
            canvas.ClipRect(viewport, SKClipOperation.Intersect);

            using (var water = new SKPaint { Color = MapTones.Resolve(MapTone.Water, theme) })
                canvas.DrawRect(viewport, water);

            bool tilesDrawn = Tiles.Draw(this, canvas);

            // These lists record only the current draw, so they are cleared before any layer runs.
            _hatched.Clear();
            _placed.Clear();
            var pendingLabels = new List<PendingLabel>();
            foreach (var layer in DrawOrder)
            {
                if (!Shows(layer)) continue;
                var features = FeaturesOf(layer);
                // Over tiles, a basemap layer fades as a whole to GroundOpacity (polygons) or
                // BasemapLineOpacity (the rest); every other layer draws at full strength.
                float opacity = tilesDrawn ? BasemapOpacity(layer) : 1f;
                // A basemap layer faded fully out over tiles is skipped entirely, labels included.
                if (opacity <= 0) continue;

                bool fading = opacity < 1;
                if (fading)
                {
                    using var layerPaint = new SKPaint
                    {
                        Color = SKColors.White.WithAlpha((byte)Math.Round(255 * opacity)),
                    };
                    // Fading through a layer fades the layer as one picture, so overlapping
                    // features within it don't stack into darker spots.
                    canvas.SaveLayer(layerPaint);
                }
                try
                {
                    switch (layer)
                {
                    case PolygonLayer polygonLayer:
                        DrawPolygons(canvas, theme, polygonLayer, features, pendingLabels);
                        break;
                    case LineLayer lineLayer:
                        DrawLines(canvas, theme, lineLayer, features, pendingLabels);
                        break;
                    case PointLayer pointLayer:
                        DrawPoints(canvas, theme, pointLayer, features, pendingLabels);
                        break;
                }
                }
                finally
                {
                    if (fading) canvas.Restore();
                }
            }

            // Labels go after every layer so none is covered, then the highlight and chrome go on
            // top of them.
            DrawLabels(canvas, theme, pendingLabels);

            if (Highlight is { } spot)
            {
                SKPoint s = Project(spot);
                using (var ring = Stroke(new SKPaint(), MapTones.Resolve(MapTone.Accent, theme), 2))
                    canvas.DrawCircle(s, HighlightRingRadius, ring);
            }

            DrawChrome(canvas, theme);
            DrawHoverCard(canvas, theme);
        }
        finally
        {
            canvas.Restore();
        }
    }

    /// <summary>
    /// How strongly a layer draws over the tiles: a basemap polygon layer at
    /// GroundOpacity, any other basemap layer at
    /// <see cref="RasterTileStyle.BasemapLineOpacity"/>, everything else in full.
    /// </summary>
    private float BasemapOpacity(MapLayer layer)
    {
        if (!layer.IsBasemap) return 1f;
        return layer is PolygonLayer
            ? Math.Clamp(Tiles.Style.GroundOpacity, 0, 1)
            : Math.Clamp(Tiles.Style.BasemapLineOpacity, 0, 1);
    }

    private SKPath PathOf(PolygonFeature f)
    {
        var path = new SKPath { FillType = SKPathFillType.EvenOdd };
        foreach (var ring in f.Rings)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                SKPoint s = Project(ring[i]);
                if (i == 0) path.MoveTo(s);
                else path.LineTo(s);
            }
            path.Close();
        }
        return path;
    }

    /// <summary>ids of the features hatched on the last draw — for tests.</summary>
    public IReadOnlyList<string> HatchedFeatures => _hatched;

    private readonly List<string> _hatched = [];

    private void DrawPolygons(SKCanvas canvas, ThemeData theme, PolygonLayer layer,
        IReadOnlyList<MapFeature> features, List<PendingLabel> labels)
    {
        // A LabelMinZoom of 0 or less means the layer never labels, not "labels at every zoom".
        bool wantLabels = layer.LabelMinZoom > 0 && _zoom >= layer.LabelMinZoom;
        // The index in Layers, not in DrawOrder, is what DrawLabels ranks by: a higher index wins
        // placement.
        int layerIndex = Layers.IndexOf(layer);
        // Over tiles a layer may swap in its imagery style for every feature, overriding
        // per-feature styles.
        PolygonStyle? imagery = Tiles.IsOn ? layer.ImageryStyle : null;
        foreach (var feature in features)
        {
            if (feature is not PolygonFeature f) continue;
            var style = imagery ?? f.Style ?? layer.Style;
            using var path = PathOf(f);
            // A polygon is labelled only when the middle of its drawn bounds is on screen.
            if (wantLabels && f.Label is { Length: > 0 } text && path.Bounds is { Width: > 0 } pb
                && Bounds.Contains(pb.MidX, pb.MidY))
                labels.Add(new PendingLabel(text, pb.MidX, pb.MidY + 3.96f, f.MonoLabel, true, layerIndex,
                    _selected == f.Ref, Centered: true));
            if (style.Fill != MapTone.None)
            {
                using var fill = new SKPaint { Color = MapTones.Resolve(style.Fill, theme, style.FillOpacity), IsAntialias = true };
                canvas.DrawPath(path, fill);
            }
            // Hatching is decided by the feature against the layer's own style, not the imagery
            // style in use.
            if (f.IsHatched(layer.Style))
            {
                DrawHatch(canvas, theme, path);
                _hatched.Add(f.Id);
            }
            bool selected = _selected == f.Ref;
            if (selected)
            {
                using var wash = new SKPaint { Color = MapTones.Resolve(MapTone.Selection, theme), IsAntialias = true };
                canvas.DrawPath(path, wash);
            }
            if (style.Stroke != MapTone.None && style.StrokeWidth > 0)
                using (var stroke = Stroke(new SKPaint(), MapTones.Resolve(style.Stroke, theme, style.StrokeOpacity),
                    style.StrokeWidth, style.Dash))
                    canvas.DrawPath(path, stroke);
            bool hovered = HoveredFeature == f;
            if (selected || hovered)
                using (var ring = Stroke(new SKPaint(),
                    MapTones.Resolve(selected ? MapTone.Accent : MapTone.TextMuted, theme),
                    selected ? 2 : 1.4f))
                    canvas.DrawPath(path, ring);
        }
    }

    /// <summary>
    /// Diagonal hatching clipped to <paramref name="path"/>, <see cref="HatchSpacing"/> apart and
    /// aligned to the view.
    /// </summary>
    private void DrawHatch(SKCanvas canvas, ThemeData theme, SKPath path)
    {
        var box = path.Bounds;
        canvas.Save();
        try
        {
            canvas.ClipPath(path, SKClipOperation.Intersect, antialias: true);
            using var hatch = Stroke(new SKPaint(), MapTones.Resolve(MapTone.Text, theme, 0.75f), 1.6f);
            // Lines start on a grid anchored to the view's left edge, not the shape, so
            // neighbouring hatched shapes share one continuous pattern; starting box.Height
            // further left lets the diagonals cover the box's lower-left corner.
            for (float x = Bounds.Left + MathF.Floor((box.Left - box.Height - Bounds.Left) / HatchSpacing) * HatchSpacing;
                 x <= box.Right; x += HatchSpacing)
                canvas.DrawLine(x, box.Bottom, x + box.Height, box.Top, hatch);
        }
        finally
        {
            canvas.Restore();
        }
    }

    private void DrawLines(SKCanvas canvas, ThemeData theme, LineLayer layer,
        IReadOnlyList<MapFeature> features, List<PendingLabel> labels)
    {
        bool wantLabels = layer.LabelMinZoom > 0 && _zoom >= layer.LabelMinZoom;
        int layerIndex = Layers.IndexOf(layer);
        foreach (var feature in features)
        {
            // A line of fewer than two points has no segment to draw or label and is skipped.
            if (feature is not LineFeature f || f.Points.Count < 2) continue;
            if (wantLabels && f.Label is { Length: > 0 } text)
            {
                // The longest stretch, not the centroid: squiggly routes, L-bends and those
                // that circle back aren't mid-line where "middle" is.
                float longest = 0;
                int longestAt = -1;
                for (int i = 0; i < f.Points.Count - 1; i++)
                {
                    SKPoint p = Project(f.Points[i]), q = Project(f.Points[i + 1]);
                    float length = SKPoint.Distance(p, q);
                    if (length > longest) { longest = length; longestAt = i; }
                }
                if (longestAt >= 0)
                {
                    SKPoint p = Project(f.Points[longestAt]), q = Project(f.Points[longestAt + 1]);
                    // Keep the text upright: fold the angle into −90°..90°.
                    float angle = (float)(Math.Atan2(q.Y - p.Y, q.X - p.X) * 180 / Math.PI);
                    // Angles beyond ±90° would draw the text upside down; turning by 180° keeps
                    // the same slope but reads left to right.
                    if (angle > 90) angle -= 180;
                    else if (angle < -90) angle += 180;
                    // The run length lets DrawLabels drop the label when its text is longer than
                    // the stretch it sits on.
                    labels.Add(new PendingLabel(text, (p.X + q.X) / 2, (p.Y + q.Y) / 2 + 3.96f, false, true,
                        layerIndex, _selected == f.Ref, Centered: true, Angle: angle, RunLength: longest));
                }
            }
            var style = f.Style ?? layer.Style;
            using var path = new SKPath();
            path.MoveTo(Project(f.Points[0]));
            for (int i = 1; i < f.Points.Count; i++) path.LineTo(Project(f.Points[i]));
            // The casing is drawn first and wider, so the stroke on top leaves it showing as an
            // outline.
            if (style.Casing != MapTone.None && style.CasingWidth > 0)
                using (var casing = Stroke(new SKPaint(), MapTones.Resolve(style.Casing, theme), style.CasingWidth))
                    canvas.DrawPath(path, casing);
            // Selection draws the line in the accent colour; selection and hover both widen it by a pixel.
            bool selected = _selected == f.Ref;
            bool lighted = selected || HoveredFeature == f;
            using var stroke = Stroke(new SKPaint(),
                MapTones.Resolve(selected ? MapTone.Accent : style.Stroke, theme, selected ? 1f : style.Opacity),
                style.WidthAt(_zoom) + (lighted ? 1 : 0), style.Dash);
            canvas.DrawPath(path, stroke);
            DrawEndMarker(canvas, theme, style.StartMarker, style, Project(f.Points[0]));
            DrawEndMarker(canvas, theme, style.EndMarker, style, Project(f.Points[^1]));
        }
    }

    private static void DrawEndMarker(
        SKCanvas canvas, ThemeData theme, LineEndMarker marker, LineStyle style, SKPoint p)
    {
        if (marker == LineEndMarker.None || style.MarkerRadius <= 0) return;
        // A ring marker is background-filled with a stroke-coloured edge; a solid marker is the
        // reverse.
        var stroke = MapTones.Resolve(style.Stroke, theme);
        var ground = MapTones.Resolve(MapTone.AppBackground, theme);
        float radius = style.MarkerRadius;
        using var fill = new SKPaint
        {
            Color = marker == LineEndMarker.Ring ? ground : stroke,
            IsAntialias = true,
        };
        canvas.DrawCircle(p, radius, fill);
        using var edge = Stroke(new SKPaint(), marker == LineEndMarker.Ring ? stroke : ground,
            marker == LineEndMarker.Ring ? 2 : 1.5f);
        canvas.DrawCircle(p, radius, edge);
    }

    /// <summary>
    /// Texts of the labels drawn on the last draw — for tests.
    /// </summary>
    public IReadOnlyList<string> PlacedLabels => _placed;

    private readonly List<string> _placed = [];

    private void DrawPoints(SKCanvas canvas, ThemeData theme, PointLayer layer,
        IReadOnlyList<MapFeature> features, List<PendingLabel> labels)
    {
        // A selected point is labelled even when the layer's labels are off or below their zoom.
        bool wanted = layer.ShowLabels && _zoom >= layer.LabelMinZoom;
        float r = layer.PinRadius;
        int layerIndex = Layers.IndexOf(layer);
        foreach (var feature in features)
        {
            if (feature is not PointFeature f) continue;
            SKPoint p = Project(f.Location);
            bool selected = _selected == f.Ref;
            if (selected)
                using (var ring = new SKPaint { Color = MapTones.Resolve(MapTone.Selection, theme), IsAntialias = true })
                using (var edge = Stroke(new SKPaint(), MapTones.Resolve(MapTone.Accent, theme), 1))
                {
                    canvas.DrawCircle(p, SelectionRingRadius, ring);
                    canvas.DrawCircle(p, SelectionRingRadius, edge);
                }
            else if (HoveredFeature == f)
                using (var edge = Stroke(new SKPaint(), MapTones.Resolve(MapTone.TextMuted, theme), 1))
                    canvas.DrawCircle(p, SelectionRingRadius, edge);
            DrawPin(canvas, theme, f.Glyph, f.Tone ?? MapTone.None, p, r, selected);
            if (wanted || selected)
            {
                var text = f.Label;
                if (text is { Length: > 0 })
                {
                    // Diamonds reach 2r from the centre, so their labels start further right than
                    // dots' and squares'.
                    float x = p.X + (f.Glyph == PinGlyph.Diamond ? r * 2 + 3 : r + 4.5f);
                    // Labels of excluded dots are drawn muted.
                    labels.Add(new PendingLabel(text, x, p.Y + 3.96f, f.MonoLabel, f.Glyph == PinGlyph.ExcludedDot,
                        layerIndex, selected));
                }
            }
        }
    }

    private void DrawLabels(SKCanvas canvas, ThemeData theme, List<PendingLabel> labels)
    {
        if (labels.Count == 0) return;
        using var font = theme.Typography.Font(LabelFontSize);
        using var mono = theme.Typography.MonoFont(LabelFontSize);
        // One halo paint and one glyph paint for every label.
        using var halo = new SKPaint
        {
            Color = MapTones.Resolve(MapTone.AppBackground, theme), IsAntialias = true,
            Style = SKPaintStyle.Stroke, StrokeWidth = 3, StrokeJoin = SKStrokeJoin.Round,
        };
        using var glyphPaint = new SKPaint { IsAntialias = true };
        var placed = new List<SKRect>();
        var lineLabels = new List<(string Text, SKPoint Placed)>();
        // Placement order: selected first, then later layers, then longer runs, then the order
        // collected; the first to claim a spot keeps it.
        foreach (var l in labels
                     .Select((l, i) => (l, i))
                     .OrderByDescending(t => t.l.Selected)
                     .ThenByDescending(t => t.l.Layer)
                     .ThenByDescending(t => t.l.RunLength)
                     .ThenBy(t => t.i)
                     .Select(t => t.l))
        {
            var f = l.Mono ? mono : font;
            float w = f.MeasureText(l.Text);
            // Point and polygon labels carry an infinite run length, so only line labels can be
            // dropped here.
            if (w + LineLabelMargin > l.RunLength) continue; // the run's too short
            float x = l.Centered ? l.X - w / 2 : l.X;
            var box = new SKRect(x - 2, l.Y - LabelFontSize, x + w + 2, l.Y + 3.85f);
            const float pad = 2;
            // Only line labels have a finite run; they alone get a rotated box and the repeat
            // check.
            if (!float.IsPositiveInfinity(l.RunLength))
            {
                // The rotated label's axis-aligned box, centred a little above the baseline.
                var c = new SKPoint(l.X, l.Y - LabelFontSize * 0.3f);
                double radians = l.Angle * Math.PI / 180;
                float cos = (float)Math.Abs(Math.Cos(radians)), sin = (float)Math.Abs(Math.Sin(radians));
                float halfLong = w / 2 + pad, halfShort = LabelFontSize;
                // The axis-aligned box around a rectangle of half-sizes halfLong × halfShort
                // rotated by the angle; at 0° it is simply w + 4 wide and twice the font size
                // tall.
                box = new SKRect(c.X - halfLong * cos - halfShort * sin, c.Y - halfLong * sin - halfShort * cos,
                    c.X + halfLong * cos + halfShort * sin, c.Y + halfLong * sin + halfShort * cos);
                if (lineLabels.Any(p => p.Text == l.Text && SKPoint.Distance(p.Placed, c) < LineLabelRepeatDistance))
                    continue; // the same name close by says nothing new
            }
            // A label overlapping any already placed box is skipped, not moved.
            if (placed.Any(t => t.IntersectsWith(box))) continue;
            placed.Add(box);
            // Non-line labels are recorded too, but the repeat check only ever compares line
            // labels, since only they reach it.
            lineLabels.Add((l.Text, new SKPoint(l.X, l.Y)));
            _placed.Add(l.Text);
            glyphPaint.Color = MapTones.Resolve(
                l.Muted ? MapTone.TextMuted : MapTone.Text, theme);
            if (l.Angle != 0)
            {
                canvas.Save();
                // Rotation is about the anchor point, which for a centred line label is the middle
                // of its stretch.
                canvas.RotateDegrees(l.Angle, l.X, l.Y);
            }
            // The stroked halo goes first so the glyphs fill over it, leaving a
            // background-coloured rim that keeps text legible over lines and tiles.
            canvas.DrawText(l.Text, x, l.Y, SKTextAlign.Left, f, halo);
            canvas.DrawText(l.Text, x, l.Y, SKTextAlign.Left, f, glyphPaint);
            if (l.Angle != 0) canvas.Restore();
        }
    }

    private static void DrawPin(SKCanvas canvas, ThemeData theme, PinGlyph glyph,
        MapTone tone, SKPoint p, float r, bool selected)
    {
        // The feature's own tone when it has one, else the glyph's default.
        MapTone Ink(MapTone own) => tone == MapTone.None ? own : tone;
        var accent = MapTones.Resolve(selected ? MapTone.Text : MapTone.Accent, theme);
        switch (glyph)
        {
            case PinGlyph.Dot:
            case PinGlyph.HollowDot:
            case PinGlyph.ExcludedDot:
                // Hollow and excluded dots share the background fill; excluded adds a muted dashed
                // outline.
                bool hollow = glyph != PinGlyph.Dot;
                using (var fill = new SKPaint
                {
                    Color = MapTones.Resolve(hollow ? MapTone.AppBackground : Ink(MapTone.Text), theme),
                    IsAntialias = true,
                })
                {
                    canvas.DrawCircle(p, r, fill);
                    bool excluded = glyph == PinGlyph.ExcludedDot;
                    using var outline = Stroke(new SKPaint(),
                        MapTones.Resolve(Ink(excluded ? MapTone.TextMuted : MapTone.Text), theme), 1.6f,
                        excluded ? [2, 2] : null);
                    canvas.DrawCircle(p, r, outline);
                }
                break;
            case PinGlyph.Diamond:
                // Half-diagonal r*2, accent fill, 1.5px outline.
                float d = r * 2;
                using (var path = new SKPath())
                {
                    path.MoveTo(p.X, p.Y - d);
                    path.LineTo(p.X + d, p.Y);
                    path.LineTo(p.X, p.Y + d);
                    path.LineTo(p.X - d, p.Y);
                    path.Close();
                    using var fill = new SKPaint
                    {
                        Color = MapTones.Resolve(Ink(MapTone.Accent), theme),
                        IsAntialias = true,
                    };
                    using var outline = Stroke(new SKPaint(), accent, 1.5f);
                    canvas.DrawPath(path, fill);
                    canvas.DrawPath(path, outline);
                }
                break;
            case PinGlyph.Square:
                // A rounded square of side 2r, grown by half a pixel on every edge.
                var square = SKRect.Create(p.X - r - 0.5f, p.Y - r - 0.5f, 2 * r + 1, 2 * r + 1);
                using (var fill = new SKPaint
                {
                    Color = MapTones.Resolve(Ink(MapTone.AccentText), theme),
                    IsAntialias = true,
                })
                using (var ring = Stroke(new SKPaint(), accent, 1.5f))
                {
                    canvas.DrawRoundRect(square, 2, 2, fill);
                    canvas.DrawRoundRect(square, 2, 2, ring);
                }
                break;
        }
    }

    /// <summary>
    /// The attribution line: the explicit <see cref="Attribution"/> credit and the basemap's own,
    /// joined. Public so a window can mirror exactly what is drawn.
    /// </summary>
    public string Credit => string.Join(" · ",
        new[] { Attribution, Tiles.IsOn ? Tiles.Source.Attribution : null }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    private void DrawChrome(SKCanvas canvas, ThemeData theme)
    {
        if (ButtonsShown)
        {
            // The + and − share one card, 28 wide and 56 tall; the hovered half lights up.
            SKRect plus = ZoomInButtonBounds, minus = ZoomOutButtonBounds;
            var card = new SKRect(plus.Left, plus.Top, plus.Right, minus.Bottom);
            float corner = theme.CornerRadius.Medium;
            using (var fill = new SKPaint { Color = theme.Color.Surface, IsAntialias = true })
                canvas.DrawRoundRect(card, corner, corner, fill);
            // The lit half needs both the pointer over it and room left to zoom; a greyed button
            // never lights.
            SKRect hovered = IsHovered && _pointer is { } p && plus.Contains(p) && CanZoomIn ? plus
                : IsHovered && _pointer is { } q && minus.Contains(q) && CanZoomOut ? minus : SKRect.Empty;
            if (!hovered.IsEmpty)
            {
                canvas.Save();
                try
                {
                    using var thorough = new SKRoundRect(card, corner);
                    // The hover fill is clipped to the rounded card so the lit half keeps the
                    // card's corners.
                    canvas.ClipRoundRect(thorough, SKClipOperation.Intersect, antialias: true);
                    using var lit = new SKPaint { Color = theme.Color.SurfaceHover };
                    canvas.DrawRect(hovered, lit);
                }
                finally
                {
                    canvas.Restore();
                }
            }
            using var outline = Stroke(new SKPaint(), theme.Color.Border, 1);
            canvas.DrawRoundRect(Inset(card), corner, corner, outline);
            // The divider between + and − sits at the boundary of the two button rectangles.
            canvas.DrawLine(card.Left, plus.Bottom, card.Right, plus.Bottom, outline);
            using var glyph = Stroke(new SKPaint(), theme.Color.Text, 1.5f);
            using var muted = Stroke(new SKPaint(), theme.Color.TextDisabled, 1.5f);
            var inOut = CanZoomIn ? glyph : muted; // greyed at the zoom limit
            var outIn = CanZoomOut ? glyph : muted;
            canvas.DrawLine(plus.MidX - 5, plus.MidY, plus.MidX + 5, plus.MidY, inOut);
            canvas.DrawLine(plus.MidX, plus.MidY - 5, plus.MidX, plus.MidY + 5, inOut);
            canvas.DrawLine(minus.MidX - 5, minus.MidY, minus.MidX + 5, minus.MidY, outIn);
        }

        // Below 60 px tall there is no room for the scale bar beside the other chrome.
        if (ShowScaleBar && Bounds.Height >= 60)
        {
            (string label, float width) = ScaleBar;
            using var font = theme.Typography.MonoFont(ScaleFontSize);
            using var ink = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
            float left = Bounds.Left + ChromeInset, bottom = Bounds.Bottom - 10;
            using var rule = Stroke(new SKPaint(), theme.Color.TextMuted, 1);
            float top = bottom - 4;
            using (var bar = new SKPath())
            {
                // Half-pixel offsets put the 1 px rule on pixel centres so it stays crisp.
                bar.MoveTo(left + 0.5f, top);
                bar.LineTo(left + 0.5f, bottom - 0.5f);
                bar.LineTo(left + width - 0.5f, bottom - 0.5f);
                bar.LineTo(left + width - 0.5f, top);
                canvas.DrawPath(bar, rule);
            }
            canvas.DrawText(label, left, top - 3, SKTextAlign.Left, font, ink);
        }

        string credit = Credit;
        if (credit.Length > 0)
        {
            using var font = theme.Typography.Font(AttributionFontSize);
            float w = font.MeasureText(credit);
            var box = SKRect.Create(Bounds.Right - 8 - w - ChromeInset,
                Bounds.Bottom - 6 - HighlightRingRadius, w + ChromeInset, HighlightRingRadius);
            // When the view is too narrow for the credit to fit right of the left inset, it is
            // left out rather than clipped.
            if (box.Left > Bounds.Left + ChromeInset)
            {
                using (var back = new SKPaint
                {
                    Color = MapTones.Resolve(MapTone.AppBackground, theme, 0.8f), IsAntialias = true,
                })
                    canvas.DrawRoundRect(box, theme.CornerRadius.Small, theme.CornerRadius.Small, back);
                using var ink = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
                canvas.DrawText(credit, box.Left + 6, box.MidY + 3.6f, SKTextAlign.Left, font, ink);
            }
        }
    }

    // -- Hover information card --------------------------------------------
    /// <summary>
    /// Font size of the hover card's rows.
    /// </summary>

    public const float HoverCardFontSize = 11.5f;

    /// <summary>
    /// Horizontal padding inside the card (px).
    /// </summary>

    public const float HoverCardPadX = 8f;

    /// <summary>
    /// Vertical padding above the first row and below the last (px).
    /// </summary>

    public const float HoverCardPadY = 6f;

    /// <summary>
    /// The card's corner radius (px).
    /// </summary>
    public const float HoverCardRadius = 6f;

    /// <summary>
    /// Gap between the pointer and the card's near corner (px).
    /// </summary>
    public const float HoverCardOffset = 14f;

    /// <summary>
    /// Minimum gap between the card and the view's edges (px).
    /// </summary>
    public const float HoverCardMargin = 8f;

    /// <summary>
    /// Row height (px).
    /// </summary>

    public const float HoverCardRowHeight = 17f;

    /// <summary>
    /// Width of the gap between a row's name and its value (px).
    /// </summary>

    public const float HoverCardColumnGap = 10f;

    /// <summary>
    /// The rows the card would carry right now — what it draws (drag aside): the hovered
    /// feature's <see cref="MapFeature.Fields"/>, headed by its label (unless the view is
    /// read-only). Empty when there is nothing to carry. Exposed so tests can pin the content
    /// without measuring pixels.
    /// </summary>
    public IReadOnlyList<MapField> HoverCardRows => HoveredFeature is { } feature
        && feature.Fields is { Count: > 0 } fields && !IsReadOnly
        ? (feature.Label is { Length: > 0 } label ? [new MapField("", label)] : Array.Empty<MapField>()).Concat(fields).ToArray()
        : Array.Empty<MapField>();

    /// <summary>
    /// Where the card was drawn on the last draw (empty when none) — for tests.
    /// </summary>
    public SKRect HoverCardBounds { get; private set; }

    private void DrawHoverCard(SKCanvas canvas, ThemeData theme)
    {
        HoverCardBounds = SKRect.Empty;
        var rows = HoverCardRows;
        // No card while dragging, or when the pointer is away from the view, even if a feature is
        // still hovered.
        if (rows.Count == 0 || _pointer is not { } at || !Bounds.Contains(at) || _dragging) return;

        using var ui = theme.Typography.Font(HoverCardFontSize);
        using var bold = theme.Typography.SemiBoldFont(HoverCardFontSize);
        using var mono = theme.Typography.MonoFont(HoverCardFontSize);
        // One column measure for the whole card, so the value column lines up wherever the
        // longest label ends.
        float labelColumn = rows.Max(r => r.Label.Length > 0 ? ui.MeasureText(r.Label) : 0f);
        float gap = labelColumn > 0 ? HoverCardColumnGap : 0;

        float width = rows.Max(r => r.Label.Length > 0
            ? labelColumn + gap + (r.Mono ? mono : ui).MeasureText(r.Value)
            : bold.MeasureText(r.Value)) + HighlightRingRadius;
        float height = rows.Count * HoverCardRowHeight + ChromeInset;

        // The card is pulled left to keep its right edge inside the margin, but never past the
        // left margin; a card wider than the view stays flush left.
        float left = Math.Max(Math.Min(at.X + HoverCardOffset, Bounds.Right - HoverCardMargin - width),
            Bounds.Left + HoverCardMargin);
        float top = at.Y + HoverCardOffset;
        // When it would run off the bottom the card flips above the pointer, and is clamped to the
        // top margin if that too runs out.
        if (top + height > Bounds.Bottom - HoverCardMargin) top = Math.Max(Bounds.Top + HoverCardMargin, at.Y - HoverCardOffset - height);

        var card = SKRect.Create(left, top, width, height);
        HoverCardBounds = card;
        Elevation.DrawShadow(canvas, card, HoverCardRadius, theme.Shadow.Tooltip);
        using (var fill = new SKPaint { Color = theme.Color.Surface, IsAntialias = true })
            canvas.DrawRoundRect(card, HoverCardRadius, HoverCardRadius, fill);
        using (var edge = Stroke(new SKPaint(), theme.Color.Border, 1))
            canvas.DrawRoundRect(Inset(card), HoverCardRadius, HoverCardRadius, edge);

        using var muted = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
        using var emphasis = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
        float rowTop = card.Top + HoverCardPadY;
        foreach (var row in rows)
        {
            // Centres the text's ascent-to-descent span in the row; Ascent is negative in
            // SkiaSharp, so this lowers the baseline below the row middle.
            float baseline = rowTop + HoverCardRowHeight / 2
                - (ui.Metrics.Ascent + ui.Metrics.Descent) / 2;
            float x = card.Left + HoverCardPadX;
            if (row.Label.Length == 0)
                canvas.DrawText(row.Value, x, baseline, SKTextAlign.Left, bold, emphasis);
            else
            {
                canvas.DrawText(row.Label, x, baseline, SKTextAlign.Left, ui, muted);
                canvas.DrawText(row.Value, x + labelColumn + gap, baseline, SKTextAlign.Left,
                    row.Mono ? mono : ui, emphasis);
            }
            rowTop += HoverCardRowHeight;
        }
    }

    /// <summary>A stroke rect inset half a pixel, so 1px strokes land on pixel centres and stay crisp.</summary>
    private static SKRect Inset(SKRect r) => new(r.Left + 0.5f, r.Top + 0.5f, r.Right - 0.5f, r.Bottom - 0.5f);

    private static SKPaint Stroke(SKPaint paint, SKColor color,
        float width, float[]? dash = null)
    {
        paint.Color = color;
        paint.IsAntialias = true;
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = width;
        paint.StrokeJoin = SKStrokeJoin.Round;
        paint.StrokeCap = SKStrokeCap.Round;
        // A dash array needs at least an on and an off length; butt caps stop round caps from
        // filling the gaps.
        if (dash != null && dash.Length >= 2)
        {
            paint.StrokeCap = SKStrokeCap.Butt;
            paint.PathEffect = DashOf(dash);
        }
        return paint;
    }

    private static SKPathEffect DashOf(float[] dash)
    {
        // Dashes with the same intervals share one cached effect for the life of the process; the
        // lock guards the static cache against draws on several threads.
        string key = string.Join(",", dash);
        lock (Dashes)
            return Dashes.TryGetValue(key, out var effect)
                ? effect : Dashes[key] = SKPathEffect.CreateDash(dash, 0);
    }
}
