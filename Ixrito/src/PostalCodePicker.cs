/*
 * Keeps an ordered list of chosen codes with no duplicates and mirrors it into the token box. A
 * flag guards that round trip so the picker's own token writes are not read back as removals.
 * Filter, search and selection changes clear a cache key, and the grouped rows are rebuilt lazily
 * when VisibleRows or Layout reads them. Layout places the filter bar, a scroll view capped at
 * MaxListHeight that holds the inner list, and optionally the token list, then sizes the picker to
 * what it placed. The inner list measures, hit-tests and paints by walking those same rows with
 * fixed row heights, so a click maps to a code by its vertical position.
 */
using System.ComponentModel;
using System.Globalization;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The postal codes a zone holds, picked from a table of rows.
///
/// The rows are grouped into state and city headers with their codes under them. A
/// state filter, a city filter and a search box narrow what is shown. Each code is
/// ticked on or off, and a code another zone already holds carries a note naming
/// that zone. The chosen codes are also listed as tokens under the picker, where a
/// token's removal drops the code.
/// </summary>
public class PostalCodePicker : UiElement
{
    /// <summary>
    /// The source named when none is given.
    /// </summary>
    public const string DefaultSource = "POSTAL";

    /// <summary>
    /// The three row heights must stay the ones CodeList.Height returns, because hit-testing,
    /// RectOf and ContentHeight all sum them. CityRowHeight also sets the height of the filter
    /// controls.
    /// </summary>
    public const float BarHeight = 40f;
    public const float StateRowHeight = 30f;
    public const float CityRowHeight = 28f;
    public const float CodeRowHeight = 32f;

    /// <summary>
    /// The tallest the code list grows before it scrolls.
    /// </summary>
    public const float DefaultMaxListHeight = 380f;

    /// <summary>
    /// Filter bar widths. The search box is hidden when the room left for it is under SearchFloor.
    /// </summary>
    public const float StateFilterWidth = 110f;
    public const float CityFilterWidth = 190f;
    public const float SearchWidth = 320f;
    public const float SearchFloor = 120f;
    public const float Pad = 10f;

    /// <summary>
    /// CodeIndent plus CodeColumn marks where the click zone of a code row ends and where its held
    /// note begins.
    /// </summary>
    public const float CityIndent = 22f;
    public const float CodeIndent = 34f;
    public const float CodeColumn = 120f;
    public const float BoxSize = 15f;

    public const float SelectedGap = 10f;
    public const float SelectedLabelHeight = 16f;

    public const float Gap = 8f;
    public const float CountWidth = 90f;

    /// <summary>
    /// These strings are the filter placeholders and also the first item of each filter's list.
    /// Picking that item means no filter.
    /// </summary>
    public const string AllStates = "All states";
    public const string AllCities = "All cities";

    /// <summary>
    /// The rows the list is built from. The host fills this — the section only shows
    /// what it is handed.
    /// </summary>
    public List<PostalCodeRow> Rows { get; } = [];

    /// <summary>
    /// The source the picker's rows come from, as a contract names it. <c>POSTAL</c>
    /// when none is named.
    /// </summary>
    [Description("The source the picker's rows come from, as a contract names it. POSTAL when none is named.")]
    public string Source { get; set; } = DefaultSource;

    /// <summary>
    /// The tallest the code list grows before it scrolls, in logical pixels.
    /// </summary>
    [Description("The tallest the code list grows before it scrolls, in logical pixels.")]
    public float MaxListHeight { get; set; } = DefaultMaxListHeight;

    /// <summary>
    /// The zone being edited. It is left out of a code's holders: only the other zones
    /// are named.
    /// </summary>
    [Description("The zone being edited. It is left out of a code's holders: only the other zones are named.")]
    public string? Zone { get; set; }

    /// <summary>
    /// Show the codes without letting anyone change them — a derived city's codes. No
    /// clicks, fixed chips.
    /// </summary>
    [Description("Show the codes without letting anyone change them — a derived city's codes. No clicks, fixed chips.")]
    public bool IsReadOnly { get; set; }

    /// <summary>
    /// Draw the Selected token list under the picker. Off when a form places it as a
    /// field of its own.
    /// </summary>
    private bool _showSelectedList = true;

    /// <summary>
    /// The Contains check stops the token list from being added twice when the property is set true
    /// again.
    /// </summary>
    [Description("Draw the Selected token list under the picker. Off when a form places it as a field of its own.")]
    public bool ShowSelectedList
    {
        get => _showSelectedList;
        set
        {
            _showSelectedList = value;
            if (value && !Children.Contains(SelectedList))
                Children.Add(SelectedList);
            if (!value)
                Children.Remove(SelectedList);
        }
    }

    private readonly Frame _frame;
    private readonly CodeList _list;
    private readonly ScrollView _scroll;
    private readonly Label _count;

    public ComboBox StateFilter { get; }
    public ComboBox CityFilter { get; }
    public SearchBox Search { get; }

    private readonly Label _selectedLabel;
    private readonly Label _selectedCount;
    public TokenBox SelectedList { get; }
    /// <summary>
    /// True while ToTokens writes the codes into the token box, so that FromTokens ignores the
    /// TokensChanged it raises.
    /// </summary>
    private bool _syncing;

    /// <summary>
    /// Keeps the order in which codes were chosen: a newly toggled code goes to the end.
    /// </summary>
    private readonly List<string> _codes = [];

    /// <summary>The codes to write to the record, without duplicates.</summary>
    public IReadOnlyList<string> Codes => _codes;

    public event Action? CodesChanged;

    private List<PostalCodePickerRow> _rows = [];

    /// <summary>The geography shown, under the filters that are up.</summary>
    public IReadOnlyList<PostalCodePickerRow> VisibleRows
    {
        // Every read rebuilds only if the cache key changed. CodeList reads this many times per
        // frame, so a matching key makes those reads cheap.
        get
        {
            Rebuild();
            return _rows;
        }
    }

    /// <summary>
    /// An empty key means stale. A built key is never empty, because it always contains the '|'
    /// separators.
    /// </summary>
    private string _builtKey = "";

    public PostalCodePicker()
    {
        StateFilter = new ComboBox { Placeholder = AllStates, FontSize = 12.5f };
        CityFilter = new ComboBox { Placeholder = AllCities, FontSize = 12.5f };
        Search = new SearchBox { Placeholder = "Postal code, city or county…" };
        _count = new Label { FontSize = 11f, Mono = true };
        _list = new CodeList(this);
        _scroll = new ScrollView { Content = _list };
        _frame = new Frame();

        _selectedLabel = new Label { Text = "Selected", FontSize = 12 };
        _selectedCount = new Label { FontSize = 11, Mono = true };

        SelectedList = new TokenBox { AllowsEntry = false };

        // Clears the city because the city list is refilled for the new state, where the old city
        // may not exist.
        StateFilter.SelectionChanged += _ =>
        {
            CityFilter.SelectedIndex = -1;
            Invalidate();
        };
        CityFilter.SelectionChanged += _ => Invalidate();
        Search.TextChanged += _ => Invalidate();

        SelectedList.TokensChanged += FromTokens;

        Children.Add(_frame);
        Children.Add(_scroll);
        Children.Add(StateFilter);
        Children.Add(CityFilter);
        Children.Add(Search);
        Children.Add(_count);
        Children.Add(_selectedLabel);
        Children.Add(_selectedCount);
        Children.Add(SelectedList);
    }

    /// <summary>
    /// Replaces the selection. Duplicates are dropped and the rest come in with their
    /// own order kept.
    /// </summary>
    public void SetCodes(IEnumerable<string> codes)
    {
        // Example: "A","B","A" becomes "A","B". Unlike Toggle, this raises no CodesChanged.
        ArgumentNullException.ThrowIfNull(codes);
        _codes.Clear();
        foreach (var c in codes)
            if (!_codes.Contains(c, StringComparer.Ordinal))
                _codes.Add(c);
        ToTokens();
        Invalidate();
    }

    /// <summary>Toggles one code, as if its chip had been clicked. A code that is not in the geography does nothing.</summary>
    public bool Toggle(string code)
    {
        // Returns false, changing nothing, when read-only, disabled, or the code is in no row.
        // Otherwise Remove failing means the code was absent, so it is added.
        if (IsReadOnly || !IsEffectivelyEnabled || Find(code) is null) return false;
        if (!_codes.Remove(code)) _codes.Add(code);
        Changed();
        return true;
    }

    private void Changed()
    {
        ToTokens();
        Invalidate();
        CodesChanged?.Invoke();
    }

    private void ToTokens()
    {
        _syncing = true;
        try { SelectedList.SetTokens(_codes); }
        finally { _syncing = false; }
    }

    /// <summary>
    /// A token is only removed through its × — a typed value is not a code.
    /// </summary>
    private void FromTokens()
    {
        if (_syncing) return;
        // Compares case-insensitively, so a token that differs only in case keeps its code. Codes
        // are only ever dropped here; a token with no matching code adds nothing.
        var gone = _codes.Where(c => !SelectedList.Tokens.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        if (gone.Count == 0) return;
        foreach (var c in gone) _codes.Remove(c);
        Invalidate();
        CodesChanged?.Invoke();
    }

    private PostalCodeRow? Find(string code) =>
        Rows.FirstOrDefault(r => string.Equals(r.Code, code, StringComparison.Ordinal));

    /// <summary>
    /// Drops empty holder names and the zone being edited, then removes repeats. With Zone null,
    /// every non-empty holder is kept.
    /// </summary>
    private List<string> OtherHolders(PostalCodeRow row) =>
        row.AllHolders.Where(h => h.Length > 0 && !string.Equals(h, Zone, StringComparison.Ordinal)).Distinct().ToList();

    /// <summary>
    /// Example: holders North and East give "held by North · East". With exactly one holder and a
    /// non-empty HeldSince, " since " and that value are appended.
    /// </summary>
    private static string HeldNote(PostalCodeRow row, List<string> others)
    {
        if (others.Count == 0) return "";
        return $"held by {string.Join(" · ", others)}" +
               (others.Count == 1 && row.HeldSince is { Length: > 0 } since ? $" since {since}" : "");
    }

    private void Invalidate() => _builtKey = "";

    /// <summary>
    /// Fills the two filters from the rows, then groups what the filters allow into
    /// state and city headers with the codes under them.
    /// </summary>
    private void Rebuild()
    {
        // The key holds every input the result depends on; Rows enter only as their count.
        var key = $"{Rows.Count}|{StateFilter.SelectedIndex}|{CityFilter.SelectedIndex}|{Search.Text}|{string.Join(",", _codes)}|{IsReadOnly}|{Zone}";
        if (key == _builtKey) return;

        var states = Rows.Select(r => r.State).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        // A selection equal to the placeholder item counts as no filter.
        string? state = StateFilter.SelectedItem is { } ss && ss != AllStates ? ss : null;
        Refill(StateFilter, [AllStates, .. states]);

        // Only cities of the chosen state are offered, or all cities when no state is chosen.
        var cities = Rows.Where(r => state is null || r.State == state)
            .Select(r => r.City).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        string? city = CityFilter.SelectedItem is { } cc && cc != AllCities ? cc : null;
        Refill(CityFilter, [AllCities, .. cities]);

        // The trimmed query is matched case-insensitively against code, city and county joined by
        // spaces, so "spring" finds a row whose city is Springfield.
        var q = Search.Text.Trim();
        var shown = Rows.Where(r =>
            (state is null || r.State == state) &&
            (city is null || r.City == city) &&
            (q.Length == 0 || $"{r.Code} {r.City} {r.County}".Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();

        // Leaves the box alone when its items already match. Otherwise it keeps the old selection
        // by value, falling to -1 when the value is gone, and assigns SelectedIndex only when it
        // differs.
        void Refill(ComboBox box, List<string> items)
        {
            if (box.Items.SequenceEqual(items)) return;
            var selected = box.SelectedItem;
            box.Items.Clear();
            box.Items.AddRange(items);
            var index = selected is null ? -1 : box.Items.IndexOf(selected);
            if (index != box.SelectedIndex)
                box.SelectedIndex = index;
        }

        var list = new List<PostalCodePickerRow>();
        // States are sorted ordinally. The header counts only the shown rows of that state, e.g.
        // three shown with one chosen gives "3 postal · 1 selected".
        foreach (var byState in shown.GroupBy(r => r.State).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var selectedInState = byState.Count(r => _codes.Contains(r.Code, StringComparer.Ordinal));
            list.Add(new PostalCodePickerRow(
                PostalCodePickerRowKind.State,
                byState.Key,
                $"{byState.Count()} postal · {selectedInState} selected",
                null, false, false, ""));
            foreach (var byCity in byState.GroupBy(r => r.City).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                // The county comes from the first row of the city group. Example meta: "Kent Co. ·
                // 4", or just "4" when the county is empty.
                var county = byCity.First().County is { Length: > 0 } c ? $"{c} Co. · " : "";
                list.Add(new PostalCodePickerRow(
                    PostalCodePickerRowKind.City,
                    byCity.Key,
                    $"{county}{byCity.Count()}",
                    null, false, false, ""));
                // Each code row carries whether it is chosen, whether another zone holds it, and
                // the held note.
                foreach (var r in byCity.OrderBy(r => r.Code, StringComparer.Ordinal))
                {
                    var others = OtherHolders(r);
                    list.Add(new PostalCodePickerRow(
                        PostalCodePickerRowKind.Code,
                        r.Code,
                        "",
                        r.Code,
                        _codes.Contains(r.Code, StringComparer.Ordinal),
                        others.Count > 0,
                        HeldNote(r, others)));
                }
            }
        }
        _rows = list;

        _count.Text = $"{shown.Count} shown";
        _selectedCount.Text = _codes.Count.ToString(CultureInfo.InvariantCulture);
        _builtKey = key;
    }

    public override void Layout()
    {
        Rebuild();
        SelectedList.IsEnabled = !IsReadOnly;

        var top = Bounds.Top;
        var left = Bounds.Left;
        var width = Bounds.Width;

        // Height lies between one code row and MaxListHeight. Content of 600 gives 380, and the
        // scroll view covers the rest.
        var listHeight = Math.Max(CodeRowHeight, Math.Min(MaxListHeight, _list.ContentHeight));
        // The frame spans the bar, the list and one extra pixel.
        var frameRect = SKRect.Create(left, top, width, BarHeight + listHeight + 1);
        _frame.ArrangeExact(frameRect);

        var y = frameRect.Top + 6;
        float x = left + Pad;
        float right = frameRect.Right - Pad;

        var h = CityRowHeight;
        var sf = Math.Max(0, Math.Min(StateFilterWidth, right - x));
        StateFilter.ArrangeExact(SKRect.Create(x, y, sf, h));
        x += sf + Gap;

        // Example, width 600 at left 0: x=10 and right=590. The state filter takes 110, so x=128.
        // Since 590-128-190-8=264 ≥ 90, the count gets 90. The city filter takes min(190,
        // 590-128-98)=190, so x=326. Search gets min(320, 590-90-8-326)=166 ≥ 120, so it is shown.
        float cf = right - x - CityFilterWidth - Gap >= CountWidth ? CountWidth : 0;
        var cityFilter = Math.Max(0, Math.Min(CityFilterWidth, right - x - (cf > 0 ? cf + Gap : 0)));
        CityFilter.ArrangeExact(SKRect.Create(x, y, cityFilter, h));
        x += cityFilter + Gap;

        var searchWidth = Math.Min(SearchWidth, right - cf - Gap - x);
        Search.IsVisible = searchWidth >= SearchFloor;
        if (Search.IsVisible)
            Search.ArrangeExact(SKRect.Create(x, y, searchWidth, h));

        _count.IsVisible = cf > 0;
        if (_count.IsVisible)
            _count.ArrangeExact(SKRect.Create(right - cf, y, cf, h));

        // Inset one pixel on each side so the list sits inside the frame's outline, just under the
        // bar's divider.
        _scroll.ArrangeExact(SKRect.Create(left + 1, top + BarHeight, width - 2, listHeight));

        var after = frameRect.Bottom;
        // The label and count follow the token list's visibility.
        _selectedLabel.IsVisible = _selectedCount.IsVisible = ShowSelectedList;
        if (ShowSelectedList)
        {
            var ly = after + SelectedGap;
            _selectedLabel.ArrangeExact(SKRect.Create(left, ly, 60, SelectedLabelHeight));
            _selectedCount.ArrangeExact(SKRect.Create(left + 60, ly, 60, SelectedLabelHeight));
            var boxY = ly + SelectedLabelHeight + 4;
            // The token box is at least BarHeight tall, or keeps its current height if taller. Its
            // bottom is read only after base.Layout has run.
            SelectedList.ArrangeExact(SKRect.Create(left, boxY, width, Math.Max(BarHeight, SelectedList.Bounds.Height)));
            base.Layout();
            after = SelectedList.Bounds.Bottom;
        }
        else
        {
            base.Layout();
        }

        // When not parked, the picker's height is set to reach the bottom of the last thing
        // placed.
        if (!IsParked)
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, after - Bounds.Top));
    }

    /// <summary>
    /// The picker paints nothing itself: the frame and the children draw.
    /// </summary>
    protected override void OnDraw(SKCanvas canvas) { }

    /// <summary>
    /// The rect of a code's checkbox and label, or of its note. Either is empty when the code is
    /// not shown, and the note rect is also empty when there is no note.
    /// </summary>
    internal SKRect CodeRect(string code) => _list.RectOf(code, false);
    internal SKRect NoteRect(string code) => _list.RectOf(code, true);

    /// <summary>
    /// The box the filters and the list sit on, with a band behind the filters.
    /// </summary>
    private sealed class Frame : UiElement
    {
        /// <summary>
        /// Fills the rounded surface, then paints the bar band clipped to the same rounded shape so
        /// the top corners stay round. It then draws the divider and, last, the outline over both
        /// fills.
        /// </summary>
        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            var r = theme.CornerRadius.Medium;
            using var paint = new SKPaint { IsAntialias = true, Color = theme.Color.Surface };
            canvas.DrawRoundRect(Bounds, r, r, paint);
            paint.Color = theme.Color.AppBackground;
            canvas.Save();
            try
            {
                canvas.ClipRoundRect(new SKRoundRect(Bounds, r, r), SKClipOperation.Intersect, true);
                canvas.DrawRect(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, BarHeight), paint);
            }
            finally { canvas.Restore(); }
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 1;
            paint.Color = theme.Color.Border;
            canvas.DrawLine(Bounds.Left, Bounds.Top + BarHeight, Bounds.Right, Bounds.Top + BarHeight, paint);
            canvas.DrawRoundRect(Bounds, r, r, paint);
        }
    }

    /// <summary>
    /// The grouped codes. It draws them all — the section above scrolls whatever its
    /// cap leaves out.
    /// </summary>
    private sealed class CodeList : UiElement
    {
        private readonly PostalCodePicker _owner;

        public CodeList(PostalCodePicker owner) => _owner = owner;

        /// <summary>
        /// Falls back to one code row when nothing is shown, so the list never collapses to zero
        /// height.
        /// </summary>
        public float ContentHeight
        {
            get
            {
                float h = _owner.VisibleRows.Sum(Height);
                return h > 0 ? h : CodeRowHeight;
            }
        }

        private static float Height(PostalCodePickerRow row) => row.Kind switch
        {
            PostalCodePickerRowKind.State => StateRowHeight,
            PostalCodePickerRowKind.City => CityRowHeight,
            _ => CodeRowHeight,
        };

        /// <summary>
        /// Sizes itself to the full content. The scroll view above clips it to the capped height.
        /// </summary>
        public override void Layout()
        {
            if (!IsParked)
                SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, ContentHeight));
            base.Layout();
        }

        /// <summary>
        /// Walks the rows summing heights until the code's row. The code area starts 4 px left of
        /// the checkbox, and the note area runs from the note column to Pad short of the right
        /// edge.
        /// </summary>
        public SKRect RectOf(string code, bool note)
        {
            var y = Bounds.Top;
            foreach (var row in _owner.VisibleRows)
            {
                if (row.Kind == PostalCodePickerRowKind.Code && row.Code == code)
                {
                    return note
                        ? row.Note.Length == 0
                            ? SKRect.Empty
                            : SKRect.Create(Bounds.Left + CodeIndent + CodeColumn, y, Bounds.Right - Pad - Bounds.Left - CodeIndent - CodeColumn, CodeRowHeight)
                        : SKRect.Create(Bounds.Left + CodeIndent - 4, y, CodeColumn, CodeRowHeight);
                }
                y += Height(row);
            }
            return SKRect.Empty;
        }

        /// <summary>
        /// The pointer-down position is kept because OnClick receives none; OnClick hit-tests with
        /// it.
        /// </summary>
        private SKPoint _press;

        protected internal override void OnPointerDown(PointerEvent e) => _press = e.Position;

        protected internal override void OnClick()
        {
            var y = Bounds.Top;
            foreach (var row in _owner.VisibleRows)
            {
                var h = Height(row);
                if (_press.Y >= y && _press.Y < y + h)
                {
                    // Only a press left of the note column toggles a code; header rows and the
                    // note do nothing.
                    if (row.Kind == PostalCodePickerRowKind.Code && _press.X < Bounds.Left + CodeIndent + CodeColumn)
                        _owner.Toggle(row.Code!);
                    return;
                }
                y += h;
            }
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            // Centers text on mid. Skia's ascent is negative, so ascent -10 and descent 3 put the
            // baseline at mid + 3.5.
            float Baseline(SKFont font, float mid)
            {
                var m = font.Metrics;
                return mid - (m.Ascent + m.Descent) / 2;
            }
            using var paint = new SKPaint { IsAntialias = true };
            using var ui11 = theme.Typography.Font(11f);
            using var caps = theme.Typography.SemiBoldFont(11f);
            using var city = theme.Typography.SemiBoldFont(10.5f);
            using var mono = theme.Typography.MonoFont(12f);
            using var note = theme.Typography.Font(11.5f);

            var y = Bounds.Top;
            foreach (var row in _owner.VisibleRows)
            {
                var h = Height(row);
                // Draws only the rows that reach into the span from 0 to the list's bottom.
                if (y + h >= 0 && y <= Bounds.Bottom)
                    DrawRow(canvas, paint, row, y, h);
                y += h;
            }
            return;

            void DrawRow(SKCanvas c, SKPaint p, PostalCodePickerRow row, float top, float h)
            {
                p.Style = SKPaintStyle.Fill;
                // Header rows get a full-width band, and every row gets a one-pixel rule along its
                // top.
                if (row.Kind != PostalCodePickerRowKind.Code)
                {
                    p.Color = row.Kind == PostalCodePickerRowKind.State ? theme.Color.SurfaceHover : theme.Color.AppBackground;
                    c.DrawRect(SKRect.Create(Bounds.Left, top, Bounds.Width, h), p);
                }
                p.Color = theme.Color.Border;
                c.DrawRect(SKRect.Create(Bounds.Left, top, Bounds.Width, 1), p);
                var mid = top + h / 2;

                switch (row.Kind)
                {
                    case PostalCodePickerRowKind.State:
                        var name = row.Label.ToUpperInvariant();
                        p.Color = theme.Color.Text;
                        c.DrawText(name, Bounds.Left + Pad, Baseline(caps, mid), SKTextAlign.Left, caps, p);
                        p.Color = theme.Color.TextMuted;
                        c.DrawText(row.Meta, Bounds.Left + Pad + caps.MeasureText(name) + Gap, Baseline(ui11, mid), SKTextAlign.Left, ui11, p);
                        break;
                    case PostalCodePickerRowKind.City:
                        var cname = row.Label.ToUpperInvariant();
                        p.Color = theme.Color.TextMuted;
                        c.DrawText(cname, Bounds.Left + CityIndent, Baseline(city, mid), SKTextAlign.Left, city, p);
                        p.Color = theme.Color.TextDisabled;
                        c.DrawText(row.Meta, Bounds.Left + CityIndent + city.MeasureText(cname) + Gap, Baseline(ui11, mid), SKTextAlign.Left, ui11, p);
                        break;
                    default:
                        var box = SKRect.Create(Bounds.Left + CodeIndent, mid - BoxSize / 2, BoxSize, BoxSize);
                        // The box fill depends on checked and read-only: accent or disabled accent
                        // when checked, background or disabled control color when not.
                        p.Color = row.Checked
                            ? (_owner.IsReadOnly ? theme.Color.AccentDisabled : theme.Color.Accent)
                            : (_owner.IsReadOnly ? theme.Color.ControlDisabled : theme.Color.AppBackground);
                        c.DrawRoundRect(box, 4, 4, p);
                        if (!row.Checked)
                        {
                            p.Style = SKPaintStyle.Stroke;
                            p.StrokeWidth = 1;
                            p.Color = _owner.IsReadOnly ? theme.Color.BorderDisabled : theme.Color.Border;
                            c.DrawRoundRect(box, 4, 4, p);
                            p.Style = SKPaintStyle.Fill;
                        }
                        else
                        {
                            // An 11 px check glyph centered in the box.
                            IconRenderer.Draw(c, IconGlyph.Check, SKRect.Create(box.MidX - 5.5f, box.MidY - 5.5f, 11, 11), theme.Color.TextOnAccent, 1.5f);
                        }
                        p.Color = theme.Color.Text;
                        c.DrawText(row.Label, box.Right + 10, Baseline(mono, mid), SKTextAlign.Left, mono, p);

                        // The note is elided to fit the space left of the right padding, and
                        // skipped when there is no room.
                        float noteLeft = Bounds.Left + CodeIndent + CodeColumn;
                        float noteWidth = Bounds.Right - Pad - noteLeft;
                        if (row.Note.Length > 0 && noteWidth > 0)
                        {
                            p.Color = theme.Color.TextMuted;
                            c.DrawText(TextElide.Fit(row.Note, note, noteWidth), noteLeft, Baseline(note, mid), SKTextAlign.Left, note, p);
                        }
                        break;
                }
            }
        }
    }
}
