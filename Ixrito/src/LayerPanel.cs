using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The legend — one collapsible section per group of layers, opened the way a GIS desktop opens its
/// table of contents: every layer has its own switch, and beneath it the layer says how many features
/// it holds in view right now and names what each colour or symbol on the map stands for.
///
/// Besides the layer sections a host may add a basemap selector (<see cref="AddBasemapSection"/>) and
/// plain option switches (<see cref="AddOption"/>), so there is one panel to read about the map with.
///
/// The panel starts expanded. A host that sets <see cref="CollapseBelowWidth"/> has it fold down to a
/// thin strip on its own while the map is narrow; the chevron in its header folds and opens it by hand.
///
/// Each layer may name its source at the right edge of its own row, dim, to carry its attribution.
///
/// The basemap has no switch: a map draws streets, imagery or nothing, so the way to draw none is to
/// choose Off. A source that was not given is greyed out in the selector and named in a hint beneath it.
/// </summary>
public class LayerPanel : UiElement
{
    /// <summary>How wide the panel is when shown — and therefore how much map it gives up.</summary>
    public const float ExpandedWidth = 340f;

    /// <summary>How wide the panel is folded. Thin enough to mean "a panel is here", wide enough to hold
    /// the affordance to open it and a border so it does not read as map.</summary>
    public const float CollapsedWidth = 36f;

    /// <summary>The header strip: the title and the way to fold the panel.</summary>
    public const float HeaderHeight = 42f;
    public const float HeaderFontSize = 13f;

    public const float BodyPadding = 12f;
    public const float SectionGap = 10f;

    /// <summary>The side of the fold button.</summary>
    public const float ButtonSize = 24f;

    private readonly PanelHeader _header;
    private readonly ScrollView _scroll;
    private readonly StackPanel _body;

    /// <summary>Whether the panel is folded down to its affordance.</summary>
    private bool _collapsed;
    /// <summary>
    /// Null until the first width decision, so that first decision is always applied, whatever
    /// IsCollapsed already was.
    /// </summary>
    private bool? _wasNarrow;

    /// <summary>
    /// Each section keeps its own rows; the basemap section keeps an empty list.
    /// </summary>
    private readonly List<(Expander Expander, List<LayerRow> Rows)> _sections = new();
    /// <summary>
    /// Options remember their section so OptionsOf can filter by it. They are kept apart from the
    /// sections' layer rows, so Layers never lists them.
    /// </summary>
    private readonly List<(Expander Section, OptionRow Row)> _options = new();

    /// <summary>What the panel's header calls it.</summary>
    public string Title { get; set; } = "Layers";

    public LayerPanel()
    {
        _header = new PanelHeader(this);
        _body = new StackPanel
        {
            AutoSize = true,
            StretchCross = true,
            Padding = BodyPadding,
            Spacing = SectionGap,
            Bounds = SKRect.Create(0, 0, ExpandedWidth, 100),
        };
        _scroll = new ScrollView { Content = _body };

        Children.Add(_header);
        Children.Add(_scroll);

        Bounds = SKRect.Create(0, 0, ExpandedWidth, 400);
    }

    /// <summary>The map whose layers these are, once there is one to name. Without one the panel shows
    /// no counts and cannot switch the basemap.</summary>
    public MapView? Map { get; set; }

    /// <summary>Folds the panel to its affordance, or opens it back out.</summary>
    [Description("Collapses the panel to a 36 px strip holding only the button that opens it again. Raises CollapsedChanged.")]
    public bool IsCollapsed
    {
        get => _collapsed;
        set
        {
            // Setting the current value returns early, so CollapsedChanged fires only on a real
            // change.
            if (_collapsed == value) return;
            _collapsed = value;
            CollapsedChanged?.Invoke(value);
        }
    }

    /// <summary>Fires whenever <see cref="IsCollapsed"/> changes — by the button, from code, or by the
    /// <see cref="CollapseBelowWidth"/> decision — so the host can react to it.</summary>
    public event Action<bool>? CollapsedChanged;

    /// <summary>A map width, in logical pixels, below which this panel folds away on its own, and above
    /// which it opens back out: a panel for reading a map in is no help on a phone. The panel says which
    /// happened through <see cref="CollapsedChanged"/> rather than making a host poll its
    /// <see cref="Bounds"/>.
    ///
    /// Left at zero the panel does not fold on width at all: <see cref="ExpandedWidth"/> wide while
    /// shown, down to a <see cref="CollapsedWidth"/> strip while <see cref="IsCollapsed"/>.</summary>
    public float CollapseBelowWidth { get; set; }

    /// <summary>How wide the panel takes up of the viewport: <see cref="ExpandedWidth"/> while open,
    /// <see cref="CollapsedWidth"/> once folded. A host reserving inset from it asks this rather than
    /// duplicating the two constants and the decision between them.</summary>
    public float PanelWidth => _collapsed ? CollapsedWidth : ExpandedWidth;

    /// <summary>Every section, in the order they were added.</summary>
    public IReadOnlyList<Expander> Sections => _sections.Select(s => s.Expander).ToArray();

    /// <summary>Where the header's fold button sits: beside the title while expanded, at the top of the
    /// strip while folded.</summary>
    public SKRect CollapseButtonBounds => _header.ButtonBounds;

    /// <summary>
    /// Adds a section holding exactly <paramref name="layers"/>, one switch per layer.
    /// </summary>
    public Expander AddSection(string title, params MapLayer[] layers)
    {
        var list = SectionList();
        var rows = new List<LayerRow>();
        for (int i = 0; i < layers.Length; i++)
        {
            // Only the first row of each section is marked, so it alone draws no divider above
            // itself.
            var row = new LayerRow(this, layers[i], first: i == 0);
            rows.Add(row);
            list.Children.Add(row);
        }
        return AppendSection(title, list, rows);
    }

    /// <summary>A section's content column: as wide as the panel's body, its rows sized to themselves.</summary>
    private static StackPanel SectionList() =>
        new()
        {
            AutoSize = true,
            StretchCross = true,
            PaddingHorizontal = SectionGap,
            PaddingTop = 4f,
            Padding = SectionGap,
            Bounds = SKRect.Create(0, 0, ExpandedWidth - 2 * BodyPadding, 60),
        };

    private Expander AppendSection(string title, StackPanel list, List<LayerRow> rows)
    {
        var section = new Expander
        {
            Header = title,
            IsExpanded = true,
            Content = list,
            Bounds = SKRect.Create(0, 0, ExpandedWidth - 2 * BodyPadding, 100),
        };
        _sections.Add((section, rows));
        // The sections themselves arrange the rows, the way they do everywhere else in the toolkit —
        // the row bounds the panel works out are the ones its rows have to be told about.
        _body.Children.Add(section);
        return section;
    }

    /// <summary>
    /// Adds the section holding the basemap selector: Off, streets or aerial imagery, exactly one drawn at
    /// a time. Both sources are handed over rather than built here, and whichever of the two is the map's
    /// current one is what the selector reads as chosen. A source that was not given is greyed out in the
    /// selector and named in a hint beneath it. A panel takes one basemap section at most.
    /// </summary>
    public Expander AddBasemapSection(ITileSource streets, ITileSource aerials, string title = BasemapSectionTitle)
    {
        // A second call throws before the stored sources are touched, so the first section's
        // selector and hints keep matching them.
        if (_basemap != null) throw new InvalidOperationException("The panel already has a basemap section.");
        // The sources are stored before the row is built, because the BasemapRow constructor reads
        // IsBasemapAvailable, Basemap and BasemapHints. Building the row first would grey out both
        // segments and size the row for two hints.
        _streets = streets;
        _aerials = aerials;
        _basemap = new BasemapRow(this);
        var list = SectionList();
        list.Children.Add(_basemap);
        // An empty row list keeps the basemap section out of Layers and RowOf. It still counts as
        // a section that AddOption may add to.
        return AppendSection(title, list, new List<LayerRow>());
    }

    /// <summary>The title an interface-switcher section is added under.</summary>
    public const string BasemapSectionTitle = "Base imagery";

    /// <summary>The line beneath the selector when there is no streets source to show.</summary>
    public const string NoStreetTilesHint = "No street tiles yet";

    /// <summary>The line beneath the selector when there is no imagery.</summary>
    public const string NoAerialTilesHint = "No aerial tiles yet";

    private BasemapRow? _basemap;
    private ITileSource? _streets;
    private ITileSource? _aerials;

    /// <summary>The selector the host's tests read back and a host screenshot frames; null when the panel
    /// was given no basemap section to add.</summary>
    public SegmentedControl? BasemapSelector => _basemap?.Selector;

    /// <summary>Whether there is a source to draw this interface from; <see cref="MapBasemap.Off"/> always can be.</summary>
    public bool IsBasemapAvailable(MapBasemap basemap) => basemap switch
    {
        MapBasemap.Streets => _streets != null,
        MapBasemap.Aerials => _aerials != null,
        _ => true,
    };

    /// <summary>The lines the panel shows under the selector — one per missing source, in
    /// streets-then-aerials order; none while there is no basemap section.</summary>
    public IReadOnlyList<string> BasemapHints => _basemap == null
        ? Array.Empty<string>()
        : new[] { _streets == null ? NoStreetTilesHint : null, _aerials == null ? NoAerialTilesHint : null }.OfType<string>().ToArray();

    /// <summary>Which interface is showing: whichever of the two given sources the map's current one is.
    /// A map drawing a source this panel has no caption for reads back as <see cref="MapBasemap.Off"/>
    /// rather than inventing a third caption for it — the panel did not offer it, so it is not what the
    /// panel is showing.</summary>
    public MapBasemap Basemap
    {
        get
        {
            var current = Map?.TileSource;
            // No map, no source and the null source all read as Off.
            if (current == null || current is NullTileSource) return MapBasemap.Off;
            // Aerials is tested before streets, so one source handed in as both reads back as
            // Aerials. Matching is by reference: a separate object that draws the same tiles reads
            // as Off.
            if (ReferenceEquals(current, _aerials)) return MapBasemap.Aerials;
            if (ReferenceEquals(current, _streets)) return MapBasemap.Streets;
            return MapBasemap.Off;
        }
        set
        {
            // Both checks run before anything is written, so a refused switch leaves the map's
            // style and source as they were.
            var map = Map ?? throw new InvalidOperationException("The panel has no map to switch.");
            if (!IsBasemapAvailable(value)) throw new InvalidOperationException($"No {value} source was given to the panel.");
            switch (value)
            {
                case MapBasemap.Streets:
                    // Switching to streets from an imagery-only view is the way a site brings its roads
                    // back, so the skin that hid them is turned back on too.
                    map.Tiles.Style = RasterTileStyle.Streets;
                    map.TileSource = _streets;
                    break;
                case MapBasemap.Aerials:
                    map.Tiles.Style = RasterTileStyle.Aerials;
                    map.TileSource = _aerials;
                    break;
                default:
                    // Off installs the shared null source rather than clearing TileSource, and it
                    // leaves the raster style as it was.
                    map.TileSource = NullTileSource.Instance;
                    break;
            }
        }
    }

    /// <summary>
    /// Adds a switch onto <paramref name="section"/> that is nothing to do with a layer on the map:
    /// <paramref name="set"/> is what the action it enables is done through (<see cref="Map"/>'s own
    /// method, not something this class duplicates), and <paramref name="isOn"/> is read back rather
    /// than kept — the switch must not show the old value while the map reads back something else.
    /// </summary>
    public ToggleSwitch AddOption(Expander section, string label, Func<bool> isOn, Action<bool> set)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(isOn);
        ArgumentNullException.ThrowIfNull(set);
        // A miss yields the default tuple, whose Expander is null; that is how a section from
        // elsewhere is told apart.
        if (_sections.FirstOrDefault(s => ReferenceEquals(s.Expander, section)).Expander is null)
            throw new ArgumentException("The section is not one of this panel's.", nameof(section));

        // The cast below holds because every section's content is built by SectionList. Options
        // land after any layer rows already in it.
        var row = new OptionRow(label, isOn, set);
        _options.Add((section, row));
        ((StackPanel)section.Content!).Children.Add(row);
        return row.Toggle;
    }

    /// <summary>The labels of every option in a section, in the order they were added — the seam a test
    /// reads the panel's own statement back through, rather than the toggles it named them by.</summary>
    public IReadOnlyList<string> OptionsOf(Expander section) =>
        _options.Where(o => ReferenceEquals(o.Section, section)).Select(o => o.Row.Label).ToArray();

    /// <summary>The switch a named option was given, for switching it from code the way the map's own
    /// checkbox always could be — naming what it does rather than where it is.</summary>
    public ToggleSwitch OptionOf(string label) => OptionRowOf(label).Toggle;

    /// <summary>Switches an option to exactly <paramref name="on"/>, through the same door its own
    /// <see cref="ToggleSwitch.Toggled"/> uses: the map and the switch reach the same place, so a host
    /// may drive the option without taking a view of the panel's row for it.</summary>
    public void SetOption(string label, bool on)
    {
        var row = OptionRowOf(label);
        // The switch is set and then set is called directly, so the action runs even when the
        // switch already showed the requested value.
        row.Toggle.IsOn = on;
        row.Set(on);
    }

    /// <summary>
    /// Labels match exactly, and the first match wins when two options share a label. A miss reads
    /// the default tuple's null Row and throws.
    /// </summary>
    private OptionRow OptionRowOf(string label) =>
        _options.FirstOrDefault(o => o.Row.Label == label).Row
        ?? throw new ArgumentException($"No option '{label}' in this panel.", nameof(label));

    /// <summary>Every layer the sections hold, in order — the seam a test reads the panel's statement
    /// back through, and a host borrows no view of a row for.</summary>
    public IReadOnlyList<MapLayer> Layers => _sections.SelectMany(s => s.Rows).Select(r => r.Layer).ToArray();

    /// <summary>The switch a layer shows it by — the same one the host may switch the layer from, for the same reason.</summary>
    public ToggleSwitch ToggleOf(MapLayer layer) => RowOf(layer).Toggle;

    /// <summary>The count a layer shows under itself: how many features it has in the view right now,
    /// and what it calls them — "12 observatories in view". A hidden layer is "Off" rather than a count,
    /// and with no map there is nothing to count, so the line is empty.</summary>
    public string CountLine(MapLayer layer)
    {
        // Visibility is checked first, so a hidden layer reads "Off" even with no map.
        if (!layer.IsVisible) return "Off";
        var map = Map;
        if (map == null) return "";
        int count = map.CountInView(layer);
        // The count is formatted in the current culture. Only a count of exactly one takes the
        // singular noun, so zero takes the plural.
        return $"{count.ToString(CultureInfo.CurrentCulture)} {(count == 1 ? layer.One : layer.Many)} in view";
    }

    /// <summary>The legend rows a layer is showing right now: theirs while it is on, none while it is
    /// off.</summary>
    public IReadOnlyList<MapLegendRow> LegendShown(MapLayer layer) =>
        layer.IsVisible ? layer.Legend : new List<MapLegendRow>();

    /// <summary>The bounds of a layer's section in the last layout — where its switch and its legend sit
    /// on screen, which is what a test pointing at the map's own reasons has to point at.</summary>
    public SKRect RowBounds(MapLayer layer) => RowOf(layer).Bounds;

    private LayerRow RowOf(MapLayer layer) =>
        _sections.SelectMany(s => s.Rows).FirstOrDefault(r => r.Layer == layer)
        ?? throw new ArgumentException($"Layer '{layer.Id}' is not in this panel.", nameof(layer));

    public override void Layout()
    {
        // The width measured runs from the map's left edge to the panel's right edge. Example: a
        // map at x 0, a panel ending at 640 and a threshold of 700 give 640 < 700, so the panel is
        // narrow and folds. A map of zero or negative width counts as narrow too.
        if (CollapseBelowWidth > 0 && Map is { } mapped && Bounds.Width > 0)
        {
            // Before the panel fills its own width: a map too narrow to leave room for a panel folds it
            // away. Not before the panel has been placed — on the first frame Bounds is still empty, and
            // a decision taken then would be taken against nothing.
            bool narrow = mapped.Bounds.Width <= 0 || Bounds.Right - mapped.Bounds.Left < CollapseBelowWidth;
            // This acts only when narrowness flips. Between flips, a fold or open made with the
            // chevron stays as the user left it, so a map that stays wide does not reopen a panel
            // folded by hand.
            if (_wasNarrow != narrow)
            {
                _wasNarrow = narrow;
                IsCollapsed = narrow;
            }
        }
        // Only the width is chosen here; position and height stay as the host placed them.
        if (!IsParked)
            // The panel chooses its own width: expanded while there is something to read, a strip while
            // folded.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, PanelWidth, Bounds.Height));
        // The header is 40 px tall while folded and 42 px while open.
        _header.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, _collapsed ? 40f : HeaderHeight));
        // The scroll view is not drawn while folded — a hidden child neither lays out nor hit-tests —
        // and is laid out only while it is meant to be seen.
        _scroll.IsVisible = !_collapsed;
        // The scroll view sits 1 px in from the left so the panel's border line stays visible. Its
        // height is clamped at zero when the panel is shorter than the header.
        if (!_collapsed)
            _scroll.ArrangeExact(SKRect.Create(
                Bounds.Left + 1, Bounds.Top + HeaderHeight,
                Bounds.Width - 1, Math.Max(0, Bounds.Height - HeaderHeight)));
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        using (var surface = new SKPaint { Color = theme.Color.Surface })
        {
            canvas.DrawRect(Bounds, surface);
            using var rule = new SKPaint
            {
                Color = theme.Color.Border, StrokeWidth = 1, Style = SKPaintStyle.Stroke,
            };
            // At Left + 0.5 the 1 px stroke covers exactly the panel's first pixel column.
            canvas.DrawLine(Bounds.Left + 0.5f, Bounds.Top, Bounds.Left + 0.5f, Bounds.Bottom, rule);
        }
    }

    /// <summary>The captions of the basemap selector's segments, in <see cref="MapBasemap"/> order.</summary>
    public static readonly IReadOnlyList<string> BasemapCaptions = ["Off", "Streets", "Aerials"];

    /// <summary>The panel's own header strip: a title and a fold control while expanded, the fold control
    /// alone while folded.</summary>
    private sealed class PanelHeader : UiElement
    {
        private readonly LayerPanel _panel;
        private SKPoint? _pointer;

        public PanelHeader(LayerPanel owner) => _panel = owner;

        /// <summary>
        /// Both placements centre the button only because BodyPadding (12) equals half of
        /// ButtonSize (24). In the 36 px strip that leaves 6 px either side.
        /// </summary>
        public SKRect ButtonBounds => _panel._collapsed
            // While folded there is no title beside it, so the control sits centred at the top of the strip.
            ? SKRect.Create(Bounds.MidX - BodyPadding, Bounds.Top + 8f, ButtonSize, ButtonSize)
            : SKRect.Create(Bounds.Right - BodyPadding - ButtonSize, Bounds.MidY - BodyPadding, ButtonSize, ButtonSize);

        protected internal override void OnPointerMove(PointerEvent e)
        {
            _pointer = e.Position;
            bool over = ButtonBounds.Contains(e.Position);
            Cursor = over ? CursorType.Hand : CursorType.Arrow;
            Tooltip = over ? (_panel._collapsed ? "Show layers" : "Collapse") : null;
        }

        protected internal override void OnPointerLeave() => _pointer = null;

        protected internal override void OnPointerUp(PointerEvent e)
        {
            // Only a primary release inside the button folds. Going through IsCollapsed raises
            // CollapsedChanged, the same as a change from code.
            if (e.Button == PointerButton.Primary && ButtonBounds.Contains(e.Position))
                _panel.IsCollapsed = !_panel.IsCollapsed;
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            if (!_panel._collapsed)
            {
                // The rule under the header, and the title.
                using (var rule = new SKPaint { Color = theme.Color.Border, StrokeWidth = 1, Style = SKPaintStyle.Stroke })
                    canvas.DrawLine(Bounds.Left, Bounds.Bottom - 0.5f, Bounds.Right, Bounds.Bottom - 0.5f, rule);
                using var font = theme.Typography.SemiBoldFont(HeaderFontSize);
                using var text = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
                float titleBaseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
                canvas.DrawText(_panel.Title, Bounds.Left + BodyPadding, titleBaseline, SKTextAlign.Left, font, text);
            }

            var b = ButtonBounds;
            // Hover needs both the element's hover state and a last pointer position inside the
            // button. Leaving clears that position, so the fill does not stay lit.
            bool hover = IsHovered && _pointer is { } pointer && b.Contains(pointer);
            float r = theme.CornerRadius.Small;
            using (var fill = new SKPaint { Color = hover ? theme.Color.SurfaceHover : theme.Color.Surface, IsAntialias = true })
                canvas.DrawRoundRect(b, r, r, fill);
            using (var stroke = new SKPaint { Color = theme.Color.Border, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1 })
                canvas.DrawRoundRect(new SKRect(b.Left + 0.5f, b.Top + 0.5f, b.Right - 0.5f, b.Bottom - 0.5f), r, r, stroke);

            // A chevron that points the way the click moves the panel: folded away, it points left;
            // open, it points right.
            using var glyph = new SKPaint
            {
                Color = theme.Color.TextMuted, IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.5f, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round,
            };
            // Minus one mirrors the chevron's x offsets, so its tip points left while folded.
            float direction = _panel._collapsed ? -1 : 1;
            using var chevron = new SKPath();
            chevron.MoveTo(b.MidX - 2 * direction, b.MidY - 4);
            chevron.LineTo(b.MidX + 2 * direction, b.MidY);
            chevron.LineTo(b.MidX - 2 * direction, b.MidY + 4);
            canvas.DrawPath(chevron, glyph);
        }
    }

    /// <summary>
    /// One option's switch row: the toggle sits at the left edge of the section's content, the same
    /// column a layer's own switch stands in, with the option's label beside it.
    /// </summary>
    internal sealed class OptionRow : UiElement
    {
        private readonly Func<bool> _isOn;

        public OptionRow(string label, Func<bool> isOn, Action<bool> set)
        {
            Label = label;
            _isOn = isOn;
            Set = set;
            Toggle = new ToggleSwitch
            {
                IsOn = isOn(), TrackWidth = 30, TrackHeight = 16,
                Bounds = SKRect.Create(0, 0, 30, LayerRow.LineHeight),
                // No tooltip of its own: the row draws the label beside the switch, so a bubble over the
                // switch alone would restate what is already on screen.
                Tooltip = null,
            };
            Toggle.Toggled += set;
            Children.Add(Toggle);

            // 25 px is the 6 px gap, the 1 px rule the row draws at its top, and one 18 px line.
            Bounds = SKRect.Create(0, 0, LayerPanel.ExpandedWidth - 2 * LayerPanel.BodyPadding, LayerRow.RuleGap + 1 + LayerRow.LineHeight);
        }

        public string Label { get; }
        public Action<bool> Set { get; }
        public ToggleSwitch Toggle { get; }

        public override void Update(float deltaSeconds)
        {
            // The host's getter wins every frame: whatever the switch showed is overwritten with
            // isOn(), so the switch follows the state rather than holding its own.
            Toggle.IsOn = _isOn();
            base.Update(deltaSeconds);
        }

        // The row holds its own height while there is a panel to lay it out against (see Layout) — a
        // StackPanel arrange that resized its rows to their slots resizes the statement about them.

        public override void Layout()
        {
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, LayerRow.RuleGap + 1 + LayerRow.LineHeight));
            Toggle.ArrangeExact(SKRect.Create(
                Bounds.Left, Bounds.Top + LayerRow.RuleGap + 1, LayerRow.ToggleWidth, LayerRow.LineHeight));
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            using (var rule = new SKPaint { Color = theme.Color.Border, StrokeWidth = 1, Style = SKPaintStyle.Stroke })
                canvas.DrawLine(Bounds.Left, Bounds.Top + 0.5f, Bounds.Right, Bounds.Top + 0.5f, rule);
            using var font = theme.Typography.Font(LayerPanel.BodyPadding);
            using var text = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
            float baseline = Bounds.Top + LayerRow.RuleGap + 1 + LayerRow.LineHeight / 2 - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
            string shown = TextElide.Fit(Label, font, Math.Max(0, Bounds.Width - LayerRow.ToggleWidth - 8)) ?? "";
            canvas.DrawText(shown, Bounds.Left + LayerRow.ToggleWidth + 8, baseline, SKTextAlign.Left, font, text);
        }
    }

    /// <summary>
    /// The basemap selector and the hints beneath it. No switch of its own — the interface is chosen,
    /// not switched on and off, so "no basemap" is the selector's Off segment rather than a third state
    /// of a switch.
    /// </summary>
    internal sealed class BasemapRow : UiElement
    {
        private readonly LayerPanel _panel;

        public BasemapRow(LayerPanel panel)
        {
            _panel = panel;
            Selector = new SegmentedControl { SelectedIndex = 0 };
            // A segment's index equals its MapBasemap value because BasemapCaptions is listed in
            // enum order. The casts below and in the selection handler rely on that.
            Selector.Items.AddRange(BasemapCaptions);
            // A source that was not given is greyed out in the selector, and the hint beneath it names
            // what is missing: two ways of saying one thing.
            foreach (var basemap in Enum.GetValues<MapBasemap>())
                if (!panel.IsBasemapAvailable(basemap)) Selector.DisabledSegments.Add(BasemapCaptions[(int)basemap]);
            // Set after the disabled segments are known, from the map's current source; with no
            // map this is Off, index 0.
            Selector.SelectedIndex = (int)panel.Basemap;
            Selector.SelectionChanged += index =>
            {
                // The guard turns a selection event that repeats the showing basemap into nothing.
                // If Update writing SelectedIndex back raises this event, it does not reach the
                // setter again.
                if (index != (int)_panel.Basemap && _panel.Map != null) _panel.Basemap = (MapBasemap)index;
            };
            Selector.Bounds = SKRect.Create(0, 0, Selector.PreferredWidth, 28f);
            Children.Add(Selector);

            Bounds = SKRect.Create(0, 0, LayerPanel.ExpandedWidth - 2 * LayerPanel.BodyPadding, HeightFor(panel.BasemapHints.Count));
        }

        public SegmentedControl Selector { get; }

        /// <summary>
        /// Example: with both sources missing the height is 28 + 2 × (5 + 18) = 74 px; with none
        /// missing it is just the 28 px selector.
        /// </summary>
        private static float HeightFor(int hints) => 28f + hints * (LayerRow.Gap + LayerRow.LineHeight);

        public override void Update(float deltaSeconds)
        {
            // Re-read every frame, so a source switched on the map from outside the panel still
            // shows in the selector.
            Selector.SelectedIndex = (int)_panel.Basemap;
            base.Update(deltaSeconds);
        }

        // Holds its own height while there is a panel to lay it out against (see Layout) — a StackPanel
        // arrange that resized its rows to their slots would shrink this to the control's own height, and
        // the hints under it are what the section is for.

        public override void Layout()
        {
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, HeightFor(_panel.BasemapHints.Count)));
            Selector.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, Math.Min(Bounds.Width, Selector.PreferredWidth), 28f));
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            using var font = theme.Typography.Font(11f);
            using var muted = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
            // The hints, one per line beneath the selector — each anchored to its line's own top.
            float line = Bounds.Top + 28f;
            foreach (var hint in _panel.BasemapHints)
            {
                line += LayerRow.Gap;
                float baseline = line + LayerRow.LineHeight / 2 - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
                canvas.DrawText(TextElide.Fit(hint, font, Bounds.Width) ?? "", Bounds.Left, baseline, SKTextAlign.Left, font, muted);
                line += LayerRow.LineHeight;
            }
        }
    }

    /// <summary>
    /// One layer, under its switch: the features it adds to the map now, then what each colour on the
    /// map and each symbol on a feature means. The switch sits where <see cref="OptionRow"/> puts a
    /// switch at the content's left edge, so a layer's own switch and every other switch down the panel
    /// stand in the same column.
    /// </summary>
    internal sealed class LayerRow : UiElement
    {
        public const float ToggleWidth = 30f;
        public const float ToggleHeight = 16f;
        public const float Indent = 38f;
        public const float LineHeight = 18f;
        public const float Gap = 5f;
        public const float RuleGap = 6f;
        public const float LabelFontSize = 12f;
        public const float MetaFontSize = 11f;
        public const float SwatchWidth = 14f;
        public const float SwatchHeight = 10f;
        public const float SwatchRadius = 3f;
        public const float SwatchGap = 8f;

        private readonly LayerPanel _panel;
        private readonly bool _first;

        public LayerRow(LayerPanel panel, MapLayer layer, bool first)
        {
            _panel = panel;
            _first = first;
            Layer = layer;
            Toggle = new ToggleSwitch
            {
                IsOn = layer.IsVisible, TrackWidth = ToggleWidth, TrackHeight = ToggleHeight,
                Bounds = SKRect.Create(0, 0, ToggleWidth, LineHeight),
                // No tooltip of its own: the row draws the layer's own title beside the switch, so a
                // bubble over the switch alone would restate what is already on screen.
                Tooltip = null,
            };
            Toggle.Toggled += on => Layer.IsVisible = on;
            Children.Add(Toggle);

            // 41 is 18 + 5 + 18, a first row with no legend; Layout works out the real height. The
            // width is 340 − 2 × 12 = 316.
            Bounds = SKRect.Create(0, 0, LayerPanel.ExpandedWidth - 2 * LayerPanel.BodyPadding, 41);
        }

        public MapLayer Layer { get; }
        public ToggleSwitch Toggle { get; }

        /// <summary>Where this row's own text starts — below the divider above it, from the second row down.</summary>
        private float Top => Bounds.Top + (_first ? 0 : RuleGap + 1);

        public override void Update(float deltaSeconds)
        {
            // Likewise for layers: visibility changed anywhere else shows on the switch by the
            // next frame.
            Toggle.IsOn = Layer.IsVisible;
            base.Update(deltaSeconds);
        }

        // Each row holds its own height while there is a panel to lay it out against (see Layout) — a
        // StackPanel arrange that resized its rows to their slots squashed the legends this one lays out
        // inside them.
        public override void Layout()
        {
            int legend = _panel.LegendShown(Layer).Count;
            // Example: a first row with two legend lines is 18 + 5 + 18 + 2 × (5 + 18) = 87 px,
            // and any later row adds the 6 px gap and 1 px rule for 94 px. A hidden layer shows no
            // legend, so its row shrinks to the title and count lines.
            float height = (_first ? 0 : RuleGap + 1) + LineHeight + Gap + LineHeight + legend * (Gap + LineHeight);
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, height));
            Toggle.ArrangeExact(SKRect.Create(Bounds.Left, Top, ToggleWidth, LineHeight));
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            if (!_first)
                using (var rule = new SKPaint { Color = theme.Color.Border, StrokeWidth = 1, Style = SKPaintStyle.Stroke })
                    canvas.DrawLine(Bounds.Left, Bounds.Top + 0.5f, Bounds.Right, Bounds.Top + 0.5f, rule);

            using var title = theme.Typography.Font(LabelFontSize);
            using var meta = theme.Typography.Font(MetaFontSize);
            using var ink = new SKPaint { Color = theme.Color.Text, IsAntialias = true };
            using var muted = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };

            float line = Top;
            float left = Bounds.Left + Indent;

            // The layer's source at the row's right edge, dim at the one size under the layer's, drawn
            // first because it is anchored to the edge rather than flowing from the left: the
            // attribution, one per layer, elided to at most 45% of the row's width so the layer's own
            // caption keeps room beside it.
            string source = Layer.SourceName is { Length: > 0 } s ? TextElide.Fit(s, meta, Bounds.Width * 0.45f) ?? "" : "";
            // At the 316 px row width the source may take at most 142.2 px. Its measured width is
            // what the caption gives up.
            float sourceWidth = source.Length > 0 ? meta.MeasureText(source) : 0;
            if (sourceWidth > 0) canvas.DrawText(source, Bounds.Right - sourceWidth, Baseline(meta, line), SKTextAlign.Left, meta, muted);

            // The caption falls back to the layer's Id when it has no Label. Its room is what is
            // left after the source and an 8 px gap, clamped at zero.
            string caption = TextElide.Fit(Layer.Label ?? Layer.Id, title, Math.Max(0, Bounds.Right - sourceWidth - 8 - left)) ?? "";
            canvas.DrawText(caption, left, Baseline(title, line), SKTextAlign.Left, title, ink);

            line += LineHeight + Gap;
            canvas.DrawText(_panel.CountLine(Layer), left, Baseline(meta, line), SKTextAlign.Left, meta, muted);

            foreach (var row in _panel.LegendShown(Layer))
            {
                line += LineHeight + Gap;
                float x = left;
                if (row.Glyph != MapLegendGlyph.None)
                {
                    // The 10 px swatch sits 4 px into the 18 px line, which centres it vertically.
                    DrawLegendGlyph(canvas, theme, row, SKRect.Create(x, line + 4, SwatchWidth, SwatchHeight));
                    x += SwatchWidth + SwatchGap;
                }
                canvas.DrawText(row.Text, x, Baseline(meta, line), SKTextAlign.Left, meta, muted);
            }
        }

        /// <summary>
        /// SkiaSharp's ascent is negative and its descent positive, so subtracting half their sum
        /// centres the glyphs on the middle of an 18 px line.
        /// </summary>
        private static float Baseline(SKFont font, float top) => top + LineHeight / 2 - (font.Metrics.Ascent + font.Metrics.Descent) / 2;

        /// <summary>
        /// What a row's symbol looks like next to its words: a filled swatch, a hatched swatch, a solid
        /// or dotted line, a filled, hollow or dashed dot, a diamond or a square, in the row's tone.
        /// </summary>
        private static void DrawLegendGlyph(SKCanvas canvas, ThemeData theme, MapLegendRow row, SKRect box)
        {
            var ink = MapTones.Resolve(row.Tone, theme);
            using var fill = new SKPaint { Color = ink, IsAntialias = true };
            using var stroke = new SKPaint
            {
                Color = ink, IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = 1.5f, StrokeCap = SKStrokeCap.Round,
            };
            var c = new SKPoint(box.MidX, box.MidY);

            switch (row.Glyph)
            {
                case MapLegendGlyph.Swatch:
                    canvas.DrawRoundRect(box, SwatchRadius, SwatchRadius, fill);
                    break;
                case MapLegendGlyph.Hatch:
                    // The swatch with diagonal hatching over it, clipped to its rounded corners.
                    canvas.DrawRoundRect(box, SwatchRadius, SwatchRadius, fill);
                    // Save before clipping and Restore after the hatching, so the clip does not
                    // reach later glyphs or rows.
                    canvas.Save();
                    using (var clip = new SKRoundRect(box, SwatchRadius))
                    {
                        canvas.ClipRoundRect(clip, SKClipOperation.Intersect, true);
                        using var hatch = new SKPaint
                        {
                            Color = MapTones.Resolve(MapTone.Text, theme, 0.75f), IsAntialias = true,
                            Style = SKPaintStyle.Stroke, StrokeWidth = 1.6f,
                        };
                        // Strokes start one box-height left of the swatch so the first 45° stroke
                        // still covers the bottom-left corner. Each rises the box height over the
                        // same run, 6 px apart.
                        for (float x = box.Left - box.Height; x <= box.Right; x += 6)
                            canvas.DrawLine(x, box.Bottom, x + box.Height, box.Top, hatch);
                        canvas.Restore();
                    }
                    break;
                case MapLegendGlyph.Line:
                    stroke.StrokeWidth = 3f;
                    canvas.DrawLine(box.Left + 1, c.Y, box.Right - 1, c.Y, stroke);
                    break;
                case MapLegendGlyph.DottedLine:
                    stroke.StrokeWidth = 2f;
                    // 2 px dashes every 5 px, with the last dash clamped to stop 1 px inside the
                    // box.
                    for (float x = box.Left + 1; x <= box.Right - 1; x += 5)
                        canvas.DrawLine(x, c.Y, Math.Min(x + 2, box.Right - 1), c.Y, stroke);
                    break;
                case MapLegendGlyph.Dot:
                    canvas.DrawCircle(c, 4f, fill);
                    break;
                case MapLegendGlyph.HollowDot:
                    canvas.DrawCircle(c, 4f, stroke);
                    break;
                case MapLegendGlyph.DashedDot:
                    using (var dash = SKPathEffect.CreateDash(new[] { 2f, 2f }, 0))
                    {
                        stroke.PathEffect = dash;
                        stroke.StrokeCap = SKStrokeCap.Butt;
                        canvas.DrawCircle(c, 4f, stroke);
                        stroke.PathEffect = null;
                    }
                    break;
                case MapLegendGlyph.Diamond:
                    using (var path = new SKPath())
                    {
                        path.MoveTo(c.X, c.Y - 5);
                        path.LineTo(c.X + 5, c.Y);
                        path.LineTo(c.X, c.Y + 5);
                        path.LineTo(c.X - 5, c.Y);
                        path.Close();
                        canvas.DrawPath(path, fill);
                    }
                    break;
                case MapLegendGlyph.Square:
                    canvas.DrawRoundRect(SKRect.Create(c.X - 4.5f, c.Y - 4.5f, 9, 9), 2f, 2f, fill);
                    break;
            }
        }
    }
}
