/*
 * Shows a scrolled table of items, worked out again each frame from Items, Columns and Filters.
 * EnsureView keeps a cached filtered and sorted view and rebuilds it only when Items no longer
 * matches the last snapshot by reference, or when the version counter has moved. Refresh,
 * SetFilter and ToggleSort move that counter. Layout then clamps scroll and pan, resolves the
 * column widths, and places pooled template elements over the visible rows. Drawing paints the
 * rows, header and scroll bar. Pointer and key handlers change the selection, ticks, sort,
 * filters, column widths and scroll, and raise the grid's events.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>How a column filter matches a cell's text (case-insensitive).</summary>
public enum FilterOperator
{
    /// <summary>
    /// Matches also uses this case as its fallback, so any operator value it does not list matches
    /// like Contains.
    /// </summary>
    Contains,
    DoesNotContain,
    Equals,
    NotEquals,
    StartsWith,
    EndsWith,
}

/// <summary>
/// A table of items: a header row of <see cref="Columns"/> over one row per item, scrolled
/// inside its own bounds. Clicking a row selects it (<see cref="SelectionChanged"/>), a double
/// click or Enter activates it (<see cref="RowActivated"/>). A header click sorts by that column
/// (ascending, descending, source order); dragging a header's right edge resizes the column;
/// the funnel in a header filters the column's text, and a right click on the header shows or
/// hides columns. With <see cref="CanTick"/> a box column ticks rows for bulk actions
/// (<see cref="TickedItems"/>, <see cref="TicksChanged"/>).
/// </summary>
/// <remarks>
/// <see cref="Items"/> is read every frame: adding, removing or replacing items shows on the
/// next frame. After changing an item in place call <see cref="Refresh"/>, which re-runs the
/// filters and sort and rebinds the template cells.
/// </remarks>
public class DataGrid : UiElement
{
    /// <summary>Inset of the columns from the grid's left and right edges.</summary>
    public const float SidePad = 6f;

    /// <summary>Width of the tick-box column when <see cref="CanTick"/> is on.</summary>
    public const float TickColumnWidth = 32f;

    /// <summary>
    /// Inset of a cell's text and of its template element from both sides of the column; the header
    /// text uses the same inset.
    /// </summary>
    private const float CellPadX = 8f;
    private const float TickBoxSize = 14f;
    private const float FunnelSize = 12f;
    /// <summary>
    /// Half-width of the zone around a column's right edge in the header where a press starts a
    /// resize and the cursor changes.
    /// </summary>
    private const float ResizeGrip = 4f;
    private const float ScrollBarWidth = 6f;
    /// <summary>
    /// Pixels moved per unit of wheel delta: a delta of 1 scrolls or pans 40 pixels.
    /// </summary>
    private const float ScrollSpeed = 40f;
    /// <summary>
    /// Two clicks on the same row within this many milliseconds, measured with
    /// Environment.TickCount64, count as an activation.
    /// </summary>
    private const long DoubleClickMillis = 450;

    /// <summary>
    /// Filtered and sorted rows; only EnsureView writes it, so read it through View.
    /// </summary>
    private readonly List<object> _view = [];
    /// <summary>
    /// Copy of Items taken when the view was last built, compared element by element by reference
    /// to notice adds, removes and replacements.
    /// </summary>
    private object[] _seen = [];
    /// <summary>
    /// Bumped by Refresh, SetFilter and ToggleSort; both the view and each template slot remember
    /// the version they were built at.
    /// </summary>
    private int _version;
    /// <summary>
    /// Starts at -1 so the first EnsureView always builds the view.
    /// </summary>
    private int _viewVersion = -1;
    /// <summary>
    /// Reference equality, so two items that compare equal by Equals still tick separately; items
    /// removed from Items can stay here, but TickedItems only reports those still present.
    /// </summary>
    private readonly HashSet<object> _ticked = new(ReferenceEqualityComparer.Instance);
    private object? _selected;
    /// <summary>
    /// Vertical offset of the body in pixels; Layout clamps it to 0..MaxScroll.
    /// </summary>
    private float _scroll;
    /// <summary>
    /// Horizontal offset of the columns in pixels; Layout clamps it to 0..MaxPan.
    /// </summary>
    private float _pan;

    // Per-frame geometry.
    private readonly List<(DataGridColumn Column, float Left, float Width)> _layout = [];
    /// <summary>
    /// Sum of the resolved visible column widths, measured from ColumnsLeft; MaxPan compares it
    /// with the space available.
    /// </summary>
    private float _contentWidth;

    // Pointer state.
    private SKPoint? _pointer;
    /// <summary>
    /// Where the last press happened. OnClick hit-tests this point rather than the release point.
    /// </summary>
    private SKPoint _press;
    private DataGridColumn? _resizing;
    /// <summary>
    /// Pointer X and column width at the start of a resize; the new width is the start width plus
    /// the pointer's travel.
    /// </summary>
    private float _resizeFrom, _resizeWidth;
    private bool _draggingBar;
    /// <summary>
    /// Distance from the thumb's top to the pointer, kept so the thumb does not jump while it is
    /// dragged.
    /// </summary>
    private float _barGrab;
    /// <summary>
    /// Set when a resize or scroll-bar drag moves; the click that ends such a drag then does
    /// nothing.
    /// </summary>
    private bool _dragged;
    private object? _lastClickItem;
    /// <summary>
    /// The last clicked row and when it was clicked, for double-click detection.
    /// </summary>
    private long _lastClickAt;

    // Template cells, per column: one element per visible row slot.
    private readonly Dictionary<DataGridColumn, List<TemplateSlot>> _templates = new(ReferenceEqualityComparer.Instance);

    public DataGrid()
    {
        // Focus is needed to receive OnKeyDown for arrow, Home, End, Enter and Space.
        IsFocusable = true;
    }

    /// <summary>The rows' items, in source order.</summary>
    [Description("The rows' items, in source order. Read every frame; call Refresh() after changing an item in place.")]
    public List<object> Items { get; } = [];

    /// <summary>The columns, left to right.</summary>
    [Description("The columns, left to right.")]
    public List<DataGridColumn> Columns { get; } = [];

    /// <summary>The column filters in force; a row shows only when every filter matches.</summary>
    [Description("The column filters in force; a row shows only when every filter matches its column's text.")]
    public List<DataGridFilter> Filters { get; } = [];

    /// <summary>Id of the sorted column, or null for source order.</summary>
    [Description("Id of the sorted column, or null for source order.")]
    public string? SortColumnId { get; private set; }

    /// <summary>
    /// Only ToggleSort sets this; it has no effect while SortColumnId is null.
    /// </summary>
    [Description("Direction of the sort.")]
    public SortDirection SortDirection { get; private set; }

    [Description("Shown in the body when there are no items at all. Empty shows nothing.")]
    public string EmptyMessage { get; set; } = "Nothing to show yet.";

    [Description("Shown in the body when items exist but the column filters hide every one.")]
    public string FilteredEmptyMessage { get; set; } = "No row matches the column filters.";

    [Description("Offer the per-column filter funnels (each column's CanFilter must also be on).")]
    public bool CanFilter { get; set; } = true;

    [Description("A right click on the header shows the show/hide menu of the columns.")]
    public bool ShowColumnChooser { get; set; } = true;

    [Description("Adds a leading tick-box column for picking rows in bulk.")]
    public bool CanTick { get; set; }

    /// <summary>
    /// Also limits Space, row-box clicks and the header's tick-all box; an item that may not be
    /// ticked draws a disabled box.
    /// </summary>
    [Description("Which items may be ticked; null lets every item be ticked.")]
    public Func<object, bool>? CanTickItem { get; set; }

    [Description("Height of every row.")]
    public float RowHeight { get; set; } = 32f;

    /// <summary>
    /// With 0 the funnels, the header clicks and the column chooser are all off too, because each
    /// checks HeaderHeight.
    /// </summary>
    [Description("Height of the header row; 0 hides the header.")]
    public float HeaderHeight { get; set; } = 32f;

    [Description("Cell text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    /// <summary>The highlighted row's item, or null. Setting it raises <see cref="SelectionChanged"/> when it changes.</summary>
    [Description("The highlighted row's item, or null.")]
    public object? SelectedItem
    {
        get => _selected;
        set
        {
            // Compared by reference, so setting the same object again raises nothing.
            if (ReferenceEquals(_selected, value)) return;
            _selected = value;
            // Scrolls before the event fires; an item that the filters hide leaves the scroll as
            // it is.
            if (value is not null) ScrollIntoView(value);
            // The event gets null when the highlight is cleared.
            SelectionChanged?.Invoke(value);
        }
    }

    /// <summary>Raised with the newly highlighted item (null when the highlight is cleared).</summary>
    public event Action<object?>? SelectionChanged;

    /// <summary>Raised with a row's item on a double click or Enter.</summary>
    public event Action<object>? RowActivated;

    /// <summary>Raised whenever the set of ticked rows changes.</summary>
    public event Action? TicksChanged;

    /// <summary>The ticked items still in <see cref="Items"/>, in source order.</summary>
    public IReadOnlyList<object> TickedItems => _ticked.Count == 0 ? [] : Items.Where(_ticked.Contains).ToList();

    /// <summary>The rows the filters let through, in display (sorted) order.</summary>
    private IReadOnlyList<object> View
    {
        // Reading View can rebuild the view, so the list returned may differ from the one seen the
        // last time.
        get
        {
            EnsureView();
            return _view;
        }
    }

    /// <summary>Re-runs the filters and sort and rebinds every template cell.</summary>
    public void Refresh() => _version++;

    /// <summary>Ticks or unticks one item; raises <see cref="TicksChanged"/> when that changes anything.</summary>
    public void SetTicked(object item, bool ticked)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Ticking fails, and raises nothing, when CanTickItem refuses the item or it is already
        // ticked; unticking fails when it was not ticked.
        bool changed = ticked ? CanTickRow(item) && _ticked.Add(item) : _ticked.Remove(item);
        if (changed) TicksChanged?.Invoke();
    }

    /// <summary>Unticks every row.</summary>
    public void ClearTicks()
    {
        // An empty set returns early so listeners are not told about a change that did not happen.
        if (_ticked.Count == 0) return;
        _ticked.Clear();
        TicksChanged?.Invoke();
    }

    /// <summary>Scrolls so the item's row is fully in view (no-op for an item not shown).</summary>
    public void ScrollIntoView(object item)
    {
        // Looks the item up in the view, so an item hidden by a filter returns -1 and the method
        // does nothing.
        int index = IndexOfView(item);
        if (index < 0) return;
        float viewport = BodyRect.Height;
        if (viewport <= 0) return;
        // Example: RowHeight 32, viewport 100, index 5 gives top 160; with _scroll 0 the bottom
        // 192 is past 100, so _scroll becomes 92.
        float top = index * RowHeight;
        if (top < _scroll) _scroll = top;
        else if (top + RowHeight > _scroll + viewport) _scroll = top + RowHeight - viewport;
        _scroll = Math.Clamp(_scroll, 0f, MaxScroll);
    }

    /// <summary>
    /// Linear scan by reference through the filtered, sorted view; it returns the display index,
    /// not the index in Items.
    /// </summary>
    private int IndexOfView(object item)
    {
        var view = View;
        for (int i = 0; i < view.Count; i++)
            if (ReferenceEquals(view[i], item)) return i;
        return -1;
    }

    private bool CanTickRow(object item) => CanTickItem?.Invoke(item) ?? true;

    /// <summary>The cell text a column shows for an item.</summary>
    public static string CellText(DataGridColumn column, object item)
    {
        try
        {
            // A column without ValueSelector, or a selector that returns null, gives "". Only
            // InvalidCastException is caught; other exceptions from the selector reach the caller.
            return column.ValueSelector?.Invoke(item) ?? "";
        }
        catch (InvalidCastException)
        {
            // An item of another type than the column reads (a mixed list) shows an empty cell.
            return "";
        }
    }

    // ---- The view: filtered and sorted -------------------------------------------------

    private void EnsureView()
    {
        // Items is a plain list, so a change is found by comparing it with the last snapshot.
        bool same = _viewVersion == _version && _seen.Length == Items.Count;
        // Checks by reference every frame, so the cost grows with Items.Count.
        for (int i = 0; same && i < _seen.Length; i++)
            same = ReferenceEquals(_seen[i], Items[i]);
        if (same) return;
        // Copies the list, so later changes to Items can still be told apart from this snapshot.
        _seen = [.. Items];
        _viewVersion = _version;
        _view.Clear();
        // Filters with empty text, or naming a column that is no longer in Columns, are skipped
        // rather than hiding every row.
        var filters = Filters.Where(f => f.Text.Length > 0)
            .Select(f => (Filter: f, Column: Columns.FirstOrDefault(c => c.Id == f.ColumnId)))
            .Where(f => f.Column is not null).ToList();
        // A row stays only when every remaining filter matches its column's text; with no filters
        // every item stays.
        foreach (var item in Items)
            if (filters.All(f => Matches(f.Filter, CellText(f.Column!, item))))
                _view.Add(item);
        // If the sort column has left Columns, rows keep source order while SortColumnId still
        // holds the old id.
        if (SortColumnId is not null && Columns.FirstOrDefault(c => c.Id == SortColumnId) is { } sorted)
        {
            // A column's own Comparer wins; otherwise rows compare by cell text, ordinal and
            // case-insensitive.
            IComparer<object> comparer = sorted.Comparer
                ?? Comparer<object>.Create((a, b) => string.Compare(CellText(sorted, a), CellText(sorted, b), StringComparison.OrdinalIgnoreCase));
            // OrderBy is stable, so equal keys keep their source order.
            var ordered = SortDirection == SortDirection.Ascending
                ? _view.OrderBy(x => x, comparer).ToList()
                : _view.OrderByDescending(x => x, comparer).ToList();
            // Clears and refills the same list rather than replacing it.
            _view.Clear();
            _view.AddRange(ordered);
        }
        // Clearing Bound makes every template slot call BindItem again on the next
        // LayoutTemplates, since rows may have moved between slots.
        foreach (var slots in _templates.Values)
            foreach (var slot in slots) slot.Bound = null;
    }

    /// <summary>
    /// Every comparison ignores case with ordinal rules; DoesNotContain and NotEquals are the
    /// negations of Contains and Equals.
    /// </summary>
    private static bool Matches(DataGridFilter filter, string text)
    {
        const StringComparison ignore = StringComparison.OrdinalIgnoreCase;
        return filter.Operator switch
        {
            FilterOperator.DoesNotContain => !text.Contains(filter.Text, ignore),
            FilterOperator.Equals => string.Equals(text, filter.Text, ignore),
            FilterOperator.NotEquals => !string.Equals(text, filter.Text, ignore),
            FilterOperator.StartsWith => text.StartsWith(filter.Text, ignore),
            FilterOperator.EndsWith => text.EndsWith(filter.Text, ignore),
            _ => text.Contains(filter.Text, ignore),
        };
    }

    /// <summary>The filter on a column, or null.</summary>
    public DataGridFilter? FilterOf(string columnId) => Filters.FirstOrDefault(f => f.ColumnId == columnId && f.Text.Length > 0);

    /// <summary>Sets (or, with empty text, removes) a column's filter.</summary>
    public void SetFilter(string columnId, FilterOperator op, string text)
    {
        // Removes every filter on the column first, so a column has at most one filter and empty
        // text just removes it.
        Filters.RemoveAll(f => f.ColumnId == columnId);
        if (!string.IsNullOrEmpty(text))
            Filters.Add(new DataGridFilter { ColumnId = columnId, Operator = op, Text = text });
        // Bumping the version forces EnsureView to filter again on the next read.
        _version++;
        // Row count and order change with the filter, so the body goes back to the top.
        _scroll = 0f;
    }

    /// <summary>Cycles a column's sort: ascending, descending, then source order.</summary>
    public void ToggleSort(DataGridColumn column)
    {
        // A column that cannot sort leaves the sort and the version unchanged.
        if (!column.CanSort) return;
        // Example: clicking column A three times gives A ascending, A descending, then source
        // order; clicking column B at any point starts B ascending.
        if (SortColumnId != column.Id)
        {
            SortColumnId = column.Id;
            SortDirection = SortDirection.Ascending;
        }
        else if (SortDirection == SortDirection.Ascending)
        {
            SortDirection = SortDirection.Descending;
        }
        else
        {
            SortColumnId = null;
        }
        _version++;
    }

    // ---- Geometry -----------------------------------------------------------------------

    private float TickWidth => CanTick ? TickColumnWidth : 0f;

    /// <summary>
    /// Clamped so a grid shorter than HeaderHeight gets a header no taller than itself.
    /// </summary>
    private SKRect HeaderRect => SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Math.Min(HeaderHeight, Bounds.Height));

    /// <summary>
    /// The body starts under the header, or at the top when HeaderHeight is 0, and runs to the
    /// bottom of the grid.
    /// </summary>
    private SKRect BodyRect => new(Bounds.Left, Bounds.Top + Math.Min(HeaderHeight, Bounds.Height), Bounds.Right, Bounds.Bottom);

    /// <summary>
    /// Column offsets in _layout are measured from here, after the side pad and the tick column.
    /// </summary>
    private float ColumnsLeft => Bounds.Left + SidePad + TickWidth;

    /// <summary>
    /// Example: width 400 with CanTick on leaves 400 - 12 - 32 = 356 for the columns.
    /// </summary>
    private float ColumnsAvailable => Math.Max(0f, Bounds.Width - SidePad * 2 - TickWidth);

    /// <summary>
    /// Example: 10 rows of 32 in a body 200 tall gives 320 - 200 = 120; a view that fits gives 0.
    /// </summary>
    private float MaxScroll => Math.Max(0f, View.Count * RowHeight - BodyRect.Height);

    /// <summary>
    /// Positive only when the resolved columns are wider than the space, for example when fixed
    /// pixel widths add up past it.
    /// </summary>
    private float MaxPan => Math.Max(0f, _contentWidth - ColumnsAvailable);

    /// <summary>
    /// Places the visible columns only, in Columns order, with no gap between them.
    /// </summary>
    private void ResolveColumns()
    {
        _layout.Clear();
        var visible = Columns.Where(c => c.Visible).ToList();
        // A column's MinWidth raises its track's minimum, so Grid.ResolveTracks never makes it
        // narrower than that.
        var tracks = visible.Select(c => c.Width with { Min = Math.Max(c.Width.Min, c.MinWidth) }).ToList();
        // Skips the resolver when no column is visible, leaving an empty layout.
        float[] sizes = visible.Count == 0 ? [] : Grid.ResolveTracks(tracks, ColumnsAvailable, 0f);
        float x = 0f;
        for (int i = 0; i < visible.Count; i++)
        {
            _layout.Add((visible[i], x, sizes[i]));
            x += sizes[i];
        }
        // Left offsets in _layout start at 0; ColumnRect adds ColumnsLeft and subtracts _pan.
        _contentWidth = x;
    }

    /// <summary>
    /// Panning moves every column left by _pan; the caller chooses the vertical extent.
    /// </summary>
    private SKRect ColumnRect(int i, float top, float height) =>
        SKRect.Create(ColumnsLeft + _layout[i].Left - _pan, top, _layout[i].Width, height);

    /// <summary>
    /// The funnel sits against the header cell's right padding and is centred vertically.
    /// </summary>
    private SKRect FunnelRect(int i)
    {
        var cell = ColumnRect(i, HeaderRect.Top, HeaderRect.Height);
        return SKRect.Create(cell.Right - CellPadX - FunnelSize, cell.MidY - FunnelSize / 2f, FunnelSize, FunnelSize);
    }

    /// <summary>
    /// The grid-wide switch, the column's own switch and a visible header must all allow it.
    /// </summary>
    private bool ShowsFunnel(DataGridColumn column) => CanFilter && column.CanFilter && HeaderHeight > 0;

    /// <summary>
    /// The box is centred in the tick column, which always begins after SidePad.
    /// </summary>
    private SKRect TickBox(float top, float height) =>
        SKRect.Create(Bounds.Left + SidePad + (TickColumnWidth - TickBoxSize) / 2f, top + (height - TickBoxSize) / 2f, TickBoxSize, TickBoxSize);

    /// <summary>
    /// Example: body top 32, _scroll 40, RowHeight 32 and a pointer at Y 100 give (100 - 32 + 40) /
    /// 32 = 3.375, so row 3.
    /// </summary>
    private int RowAt(SKPoint p)
    {
        var body = BodyRect;
        if (!body.Contains(p)) return -1;
        int index = (int)((p.Y - body.Top + _scroll) / RowHeight);
        // Points below the last row return -1, as do points outside the body.
        return index >= 0 && index < View.Count ? index : -1;
    }

    /// <summary>
    /// Tests X only, against left-inclusive and right-exclusive ranges, taking _pan into account.
    /// </summary>
    private int ColumnAt(float x)
    {
        for (int i = 0; i < _layout.Count; i++)
        {
            var r = ColumnRect(i, 0, 1);
            if (x >= r.Left && x < r.Right) return i;
        }
        return -1;
    }

    /// <summary>The column whose right edge is within the grip of x, or -1.</summary>
    private int ResizeEdgeAt(SKPoint p)
    {
        // Only the header starts resizes; when two edges are within the grip, the earlier column
        // wins.
        if (!HeaderRect.Contains(p)) return -1;
        for (int i = 0; i < _layout.Count; i++)
        {
            float right = ColumnRect(i, 0, 1).Right;
            if (Math.Abs(p.X - right) <= ResizeGrip) return i;
        }
        return -1;
    }

    /// <summary>
    /// The thumb's track runs 2 pixels in from the body's top and bottom; content length is all the
    /// rows.
    /// </summary>
    private (float Top, float Length) Thumb()
    {
        var body = BodyRect;
        return ScrollBarMath.Thumb(body.Top + 2f, Math.Max(0f, body.Height - 4f), body.Height, View.Count * RowHeight, _scroll);
    }

    /// <summary>
    /// Hit zone for the bar: the thumb's width plus 2 pixels at the right edge, over the body only.
    /// </summary>
    private SKRect BarRect => SKRect.Create(Bounds.Right - ScrollBarWidth - 2f, BodyRect.Top, ScrollBarWidth + 2f, BodyRect.Height);

    /// <summary>
    /// The half-pixel margin keeps rounding from showing a bar when the rows just fit.
    /// </summary>
    private bool Scrollable => View.Count * RowHeight > BodyRect.Height + 0.5f;

    // ---- Layout and template cells --------------------------------------------------------

    public override void Layout()
    {
        // The order matters: MaxScroll needs the view, MaxPan needs _contentWidth from
        // ResolveColumns, and templates need the clamped offsets before the children lay out.
        EnsureView();
        ResolveColumns();
        _scroll = Math.Clamp(_scroll, 0f, MaxScroll);
        _pan = Math.Clamp(_pan, 0f, MaxPan);
        LayoutTemplates();
        base.Layout();
    }

    /// <summary>
    /// One pooled template element, with the item and version it was last bound to, so rebinding is
    /// skipped while neither changes.
    /// </summary>
    private sealed class TemplateSlot
    {
        public required UiElement Element;
        public object? Bound;
        public int Version = -1;
    }

    /// <summary>
    /// Places template elements on the visible row slots of every visible templated column,
    /// rebinding only the slots whose item or version changed.
    /// </summary>
    private void LayoutTemplates()
    {
        // Columns that lost their template (or left the grid) give their cells back.
        foreach (var gone in _templates.Keys.Where(c => c.CellTemplate is null || !Columns.Contains(c)).ToList())
        {
            // Pooled elements of a column that left Columns or lost its template are taken out of
            // Children.
            foreach (var slot in _templates[gone]) Children.Remove(slot.Element);
            _templates.Remove(gone);
        }
        var view = View;
        var body = BodyRect;
        // Example: _scroll 70 and RowHeight 32 give first row 2; a body 200 tall gives ceil(6.25)
        // + 1 = 8 slots, or fewer if the view has fewer rows left.
        int first = RowHeight > 0 ? (int)(_scroll / RowHeight) : 0;
        int count = RowHeight > 0 ? Math.Min(view.Count - first, (int)Math.Ceiling(body.Height / RowHeight) + 1) : 0;
        // Guards a negative count when the view has shrunk below the first row index.
        count = Math.Max(0, count);
        for (int c = 0; c < _layout.Count; c++)
        {
            var column = _layout[c].Column;
            if (column.CellTemplate is not { } template) continue;
            if (!_templates.TryGetValue(column, out var slots))
                _templates[column] = slots = [];
            // The pool only grows; scrolling reuses the same elements for other rows.
            while (slots.Count < count)
            {
                var element = template.CreateItem();
                // The grid takes the pointer: a cell never swallows a row's click.
                element.IsHitTestVisible = false;
                slots.Add(new TemplateSlot { Element = element });
                Children.Add(element);
            }
            for (int p = 0; p < slots.Count; p++)
            {
                var slot = slots[p];
                // Spare slots beyond the visible rows are hidden and given an empty rectangle, not
                // removed.
                if (p >= count)
                {
                    slot.Element.IsVisible = false;
                    slot.Element.ArrangeExact(SKRect.Empty);
                    continue;
                }
                object item = view[first + p];
                // The same row position as OnDraw, so templates line up with the drawn row
                // backgrounds.
                float top = body.Top + (first + p) * RowHeight - _scroll;
                var cell = ColumnRect(c, top, RowHeight);
                slot.Element.IsVisible = true;
                // Inset by CellPadX on both sides, matching the text cells.
                slot.Element.ArrangeExact(new SKRect(cell.Left + CellPadX, cell.Top, cell.Right - CellPadX, cell.Bottom));
                // A Refresh bumps _version, so changed items rebind even when the slot holds the
                // same object.
                if (!ReferenceEquals(slot.Bound, item) || slot.Version != _version)
                {
                    slot.Bound = item;
                    slot.Version = _version;
                    template.BindItem(slot.Element, item, first + p);
                }
            }
        }
        // Hidden columns keep their pool but show nothing.
        foreach (var (column, slots) in _templates)
            if (!column.Visible)
                foreach (var slot in slots) slot.Element.IsVisible = false;
    }

    // ---- Drawing ------------------------------------------------------------------------

    public override void Draw(SKCanvas canvas)
    {
        // A grid with no area, or one that is hidden, draws nothing.
        if (Bounds.Width <= 0 && Bounds.Height <= 0) return;
        if (!IsVisible) return;
        // Backgrounds, text cells and the header first, then template children, then the scroll
        // bar on top.
        OnDraw(canvas);
        // Template cells stay inside the body, under the header and beside the tick column.
        canvas.Save();
        // Children are clipped to the body's column area so template cells never cover the header
        // or tick boxes.
        canvas.ClipRect(new SKRect(ColumnsLeft, BodyRect.Top, Bounds.Right - SidePad, BodyRect.Bottom));
        foreach (var child in Children) child.Draw(canvas);
        canvas.Restore();
        DrawScrollBar(canvas);
    }

    /// <summary>
    /// Draws the background, then the rows under a body clip, then the empty message, the header
    /// and the focus ring.
    /// </summary>
    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        using var fill = new SKPaint { IsAntialias = true };
        fill.Color = enabled ? theme.Color.Surface : theme.Color.ControlDisabled;
        canvas.DrawRect(Bounds, fill);

        var view = View;
        var body = BodyRect;
        using var font = theme.Typography.Font(FontSize);
        using var mono = theme.Typography.MonoFont(FontSize);
        using var text = new SKPaint { IsAntialias = true };

        // Rows.
        canvas.Save();
        canvas.ClipRect(body);
        // Starts at the first row that can show; rows above the scroll are skipped without
        // drawing.
        int first = RowHeight > 0 ? (int)(_scroll / RowHeight) : 0;
        // Hover is shown only while enabled and the pointer is over a row.
        int hovered = _pointer is { } pointer && enabled ? RowAt(pointer) : -1;
        for (int i = first; i < view.Count; i++)
        {
            float top = body.Top + i * RowHeight - _scroll;
            // Stops at the first row that starts below the body.
            if (top > body.Bottom) break;
            var row = new SKRect(Bounds.Left + 2f, top, Bounds.Right - 2f, top + RowHeight);
            object item = view[i];
            bool selected = ReferenceEquals(item, _selected);
            if (selected)
            {
                fill.Color = theme.Color.Selection;
                canvas.DrawRoundRect(row, 4f, 4f, fill);
                fill.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
                // A short 3 by 16 accent bar marks the left edge of the selected row.
                canvas.DrawRoundRect(SKRect.Create(row.Left, row.MidY - 8f, 3f, 16f), 1.5f, 1.5f, fill);
            }
            else if (i == hovered)
            {
                fill.Color = theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover);
                canvas.DrawRoundRect(row, 4f, 4f, fill);
            }
            // A faint 1-pixel rule under every row, spanning between the side pads.
            fill.Color = theme.Color.Border.WithAlpha(90);
            canvas.DrawRect(SKRect.Create(Bounds.Left + SidePad, row.Bottom - 1f, Bounds.Width - SidePad * 2, 1f), fill);

            if (CanTick)
                DrawTick(canvas, TickBox(top, RowHeight), _ticked.Contains(item), enabled && CanTickRow(item), theme);

            // Per-row clip to the column area, so panned cells never paint over the tick column.
            canvas.Save();
            canvas.ClipRect(new SKRect(ColumnsLeft, top, Bounds.Right - SidePad, top + RowHeight));
            for (int c = 0; c < _layout.Count; c++)
            {
                var column = _layout[c].Column;
                // Template columns draw nothing here; their pooled elements are drawn as children.
                if (column.CellTemplate is not null) continue;
                DrawCell(canvas, column, item, ColumnRect(c, top, RowHeight), column.Mono ? mono : font, text, fill, enabled, theme);
            }
            canvas.Restore();
        }

        // Empty states.
        if (view.Count == 0)
        {
            // An empty Items shows EmptyMessage; items that the filters hide all shows
            // FilteredEmptyMessage.
            string message = Items.Count == 0 ? EmptyMessage : FilteredEmptyMessage;
            if (!string.IsNullOrEmpty(message))
            {
                text.Color = theme.Color.TextMuted;
                string shown = TextElide.Fit(message, font, body.Width - 24f) ?? "";
                // The message is centred on a point half the body's height down, but no further
                // than 48 pixels below the body's top.
                float baseline = body.Top + Math.Min(body.Height / 2f, 48f) - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
                canvas.DrawText(shown, body.MidX, baseline, SKTextAlign.Center, font, text);
            }
        }
        canvas.Restore();

        if (HeaderHeight > 0) DrawHeader(canvas, theme, enabled);

        // The focus ring is inset by half its stroke so it stays inside Bounds.
        if (IsFocused)
        {
            using var ring = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, Color = theme.Color.Accent };
            canvas.DrawRect(SKRect.Inflate(Bounds, -0.75f, -0.75f), ring);
        }
    }

    private void DrawCell(SKCanvas canvas, DataGridColumn column, object item, SKRect cell, SKFont font,
        SKPaint text, SKPaint fill, bool enabled, ThemeData theme)
    {
        // A tone selector that cannot read the item's type gives no tone, as CellText does for
        // text.
        StatusTone? tone = null;
        try { tone = column.ToneSelector?.Invoke(item); }
        catch (InvalidCastException) { }
        float left = cell.Left + CellPadX, right = cell.Right - CellPadX;
        // A dot column reserves the dot's space even when there is no tone, so text in the column
        // stays aligned.
        if (column.Dot)
        {
            if (tone is { } dotTone)
            {
                fill.Color = ToneColor(dotTone, theme, dot: true);
                canvas.DrawCircle(left + DataGridColumn.DotSize / 2f, cell.MidY, DataGridColumn.DotSize / 2f, fill);
            }
            left += DataGridColumn.DotSize + DataGridColumn.DotGap;
        }
        string value = CellText(column, item);
        // Nothing is drawn for empty text or a cell too narrow after the padding and the dot.
        if (value.Length == 0 || right <= left) return;
        // Disabled wins; a tone colours text only when the column does not show it as a dot.
        text.Color = !enabled ? theme.Color.TextDisabled
            : tone is { } textTone && !column.Dot ? ToneColor(textTone, theme, dot: false)
            : theme.Color.Text;
        // Text that does not fit is elided to the space between the paddings; a null from Fit
        // draws nothing.
        string shown = TextElide.Fit(value, font, right - left) ?? "";
        // Centres the glyphs vertically from the font's ascent and descent; the same formula is
        // used for the header and the empty message.
        float baseline = cell.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        float x = column.TextAlign switch
        {
            SKTextAlign.Right => right,
            SKTextAlign.Center => (left + right) / 2f,
            _ => left,
        };
        canvas.DrawText(shown, x, baseline, column.TextAlign, font, text);
    }

    /// <summary>The status tokens a tone reads in: the strong fill for a dot, the text shade otherwise.</summary>
    public static SKColor ToneColor(StatusTone tone, ThemeData theme, bool dot) => tone switch
    {
        StatusTone.Pass => dot ? theme.Color.StatusPass : theme.Color.StatusPassText,
        StatusTone.Warn => theme.Color.StatusWarnText,
        StatusTone.Fail => theme.Color.StatusFail,
        StatusTone.New => theme.Color.StatusNew,
        _ => dot ? theme.Color.TextDisabled : theme.Color.TextMuted,
    };

    /// <summary>
    /// A ticked box is a filled square with a check; an unticked one is an outline.
    /// </summary>
    private static void DrawTick(SKCanvas canvas, SKRect box, bool ticked, bool enabled, ThemeData theme)
    {
        using var paint = new SKPaint { IsAntialias = true };
        if (ticked)
        {
            paint.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
            canvas.DrawRoundRect(box, 3f, 3f, paint);
            IconRenderer.Draw(canvas, IconGlyph.Check, SKRect.Inflate(box, -1.5f, -1.5f), theme.Color.TextOnAccent, 1.8f);
            return;
        }
        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1.2f;
        paint.Color = enabled ? theme.Color.TextMuted : theme.Color.BorderDisabled;
        canvas.DrawRoundRect(SKRect.Inflate(box, -0.6f, -0.6f), 3f, 3f, paint);
    }

    /// <summary>
    /// Draws the header over the body's top, with the tick-all box, each column's title, sort arrow
    /// and funnel, and a rule under it.
    /// </summary>
    private void DrawHeader(SKCanvas canvas, ThemeData theme, bool enabled)
    {
        var header = HeaderRect;
        using var fill = new SKPaint { IsAntialias = true, Color = enabled ? theme.Color.Surface : theme.Color.ControlDisabled };
        canvas.DrawRect(header, fill);
        // One and a half points smaller than the cells, but never below 9.
        using var font = theme.Typography.SemiBoldFont(Math.Max(9f, FontSize - 1.5f));
        using var text = new SKPaint { IsAntialias = true };
        float baseline = header.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;

        if (CanTick)
        {
            var view = View;
            var tickable = view.Where(CanTickRow).ToList();
            // Shows ticked only when there is at least one tickable row in view and all of them
            // are ticked.
            bool all = tickable.Count > 0 && tickable.All(_ticked.Contains);
            DrawTick(canvas, TickBox(header.Top, header.Height), all, enabled && tickable.Count > 0, theme);
        }

        canvas.Save();
        canvas.ClipRect(new SKRect(ColumnsLeft, header.Top, Bounds.Right - SidePad, header.Bottom));
        // Hover is worked out by column only while the pointer is inside the header.
        int hoveredColumn = _pointer is { } p && header.Contains(p) ? ColumnAt(p.X) : -1;
        for (int c = 0; c < _layout.Count; c++)
        {
            var column = _layout[c].Column;
            var cell = ColumnRect(c, header.Top, header.Height);
            // No hover fill for columns that cannot sort, or while a resize is under way.
            if (c == hoveredColumn && column.CanSort && enabled && _resizing is null)
            {
                fill.Color = theme.Color.SurfaceHover;
                canvas.DrawRect(cell, fill);
            }
            float left = cell.Left + CellPadX;
            // Space is kept on the right for the funnel and, when sorted, for the 12-pixel arrow.
            float right = cell.Right - CellPadX - (ShowsFunnel(column) ? FunnelSize + 4f : 0f);
            bool sorted = SortColumnId == column.Id;
            if (sorted) right -= 12f;
            text.Color = enabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
            string shown = TextElide.Fit(column.Header, font, Math.Max(0f, right - left)) ?? "";
            float x = column.TextAlign == SKTextAlign.Right ? right : column.TextAlign == SKTextAlign.Center ? (left + right) / 2f : left;
            canvas.DrawText(shown, x, baseline, column.TextAlign, font, text);
            if (sorted)
            {
                // Left-aligned titles put the arrow just after the text, but not past the space
                // kept for it; other alignments put it in that space.
                float arrowX = column.TextAlign == SKTextAlign.Left
                    ? Math.Min(right, left + font.MeasureText(shown)) + 4f
                    : right + 2f;
                IconRenderer.Draw(canvas, SortDirection == SortDirection.Ascending ? IconGlyph.ChevronUp : IconGlyph.ChevronDown,
                    SKRect.Create(arrowX, header.MidY - 5f, 10f, 10f), theme.Color.Text, 1.5f);
            }
            // The funnel is accent-coloured while a filter is in force, stronger on hover, and
            // faint otherwise.
            if (ShowsFunnel(column))
                DrawFunnel(canvas, FunnelRect(c), FilterOf(column.Id) is not null ? theme.Color.Accent
                    : c == hoveredColumn ? theme.Color.TextMuted : theme.Color.TextMuted.WithAlpha(110));
            // The column rule.
            fill.Color = theme.Color.Border.WithAlpha(120);
            // Rule at each column's right edge, inset 8 pixels from the header's top and bottom.
            canvas.DrawRect(SKRect.Create(cell.Right - 1f, header.Top + 8f, 1f, Math.Max(0f, header.Height - 16f)), fill);
        }
        canvas.Restore();
        fill.Color = theme.Color.Border;
        canvas.DrawRect(SKRect.Create(header.Left, header.Bottom - 1f, header.Width, 1f), fill);
    }

    /// <summary>
    /// Outlines a funnel in the box: a bar across the top narrowing to a short stem.
    /// </summary>
    private static void DrawFunnel(SKCanvas canvas, SKRect r, SKColor color)
    {
        using var paint = new SKPaint { IsAntialias = true, Color = color, Style = SKPaintStyle.Stroke, StrokeWidth = 1.3f, StrokeJoin = SKStrokeJoin.Round };
        using var path = new SKPath();
        path.MoveTo(r.Left + 0.5f, r.Top + 1.5f);
        path.LineTo(r.Right - 0.5f, r.Top + 1.5f);
        path.LineTo(r.MidX + 1.5f, r.MidY + 0.5f);
        path.LineTo(r.MidX + 1.5f, r.Bottom - 0.5f);
        path.LineTo(r.MidX - 1.5f, r.Bottom - 2f);
        path.LineTo(r.MidX - 1.5f, r.MidY + 0.5f);
        path.Close();
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Drawn only when the rows overflow the body; it is brighter while dragged or hovered.
    /// </summary>
    private void DrawScrollBar(SKCanvas canvas)
    {
        if (!Scrollable) return;
        var theme = Theme.Current;
        var (top, length) = Thumb();
        bool hot = _draggingBar || (_pointer is { } p && BarRect.Contains(p));
        using var paint = new SKPaint { IsAntialias = true, Color = theme.Color.TextMuted.WithAlpha(hot ? (byte)170 : (byte)100) };
        canvas.DrawRoundRect(SKRect.Create(Bounds.Right - ScrollBarWidth - 2f, top, ScrollBarWidth, length), ScrollBarWidth / 2f, ScrollBarWidth / 2f, paint);
    }

    // ---- Input --------------------------------------------------------------------------

    protected internal override void OnPointerMove(PointerEvent e)
    {
        // Remembered before any early return so hover follows the pointer during drags too.
        _pointer = e.Position;
        if (_resizing is { } column)
        {
            // Example: a column 120 wide pressed at X 300 and dragged to 340 becomes 160, never
            // less than MinWidth; it turns into a fixed pixel width.
            float width = Math.Max(column.MinWidth, _resizeWidth + e.Position.X - _resizeFrom);
            column.Width = GridLength.Pixels(width);
            _dragged = true;
            return;
        }
        if (_draggingBar)
        {
            var body = BodyRect;
            var (_, length) = Thumb();
            // Maps the thumb's top, the pointer minus the grab offset, back to a scroll offset
            // along the inset track.
            _scroll = ScrollBarMath.OffsetFromThumbStart(e.Position.Y - _barGrab, body.Top + 2f, Math.Max(0f, body.Height - 4f), length, MaxScroll);
            _dragged = true;
            return;
        }
        // Shows the resize cursor only over a header edge and when no drag is under way.
        Cursor = ResizeEdgeAt(e.Position) >= 0 ? CursorType.ResizeEw : CursorType.Default;
    }

    protected internal override void OnPointerLeave() => _pointer = null;

    protected internal override void OnPointerDown(PointerEvent e)
    {
        // Recorded for every button, so OnClick and the drag flag reflect the latest press.
        _press = e.Position;
        _dragged = false;
        if (e.Button != PointerButton.Left) return;
        // The bar takes the press before resize edges and rows.
        if (Scrollable && BarRect.Contains(e.Position))
        {
            var (top, length) = Thumb();
            _draggingBar = true;
            // A press on the track outside the thumb centres the thumb under the pointer.
            _barGrab = e.Position.Y >= top && e.Position.Y <= top + length ? e.Position.Y - top : length / 2f;
            // Moves the thumb at once rather than waiting for the first move.
            OnPointerMove(e);
            return;
        }
        int edge = ResizeEdgeAt(e.Position);
        // The column's current resolved width is the starting point, even if its GridLength was
        // not in pixels.
        if (edge >= 0)
        {
            _resizing = _layout[edge].Column;
            _resizeFrom = e.Position.X;
            _resizeWidth = _layout[edge].Width;
        }
    }

    protected internal override void OnPointerUp(PointerEvent e)
    {
        // Any release ends both kinds of drag.
        _resizing = null;
        _draggingBar = false;
    }

    /// <summary>
    /// Decides what the click hit from the press point: tick-all, funnel, sort, a row's box or the
    /// row itself.
    /// </summary>
    protected internal override void OnClick()
    {
        if (_dragged) return;
        var p = _press;
        if (HeaderHeight > 0 && HeaderRect.Contains(p))
        {
            // The header's tick-all zone is everything left of the first column.
            if (CanTick && p.X < ColumnsLeft)
            {
                ToggleAllTicks();
                return;
            }
            int c = ColumnAt(p.X);
            if (c < 0) return;
            // The funnel's hit area is grown by 4 pixels sideways and 6 vertically to make it
            // easier to hit.
            if (ShowsFunnel(_layout[c].Column) && SKRect.Inflate(FunnelRect(c), 4f, 6f).Contains(p))
            {
                OpenFilter(_layout[c].Column, ColumnRect(c, HeaderRect.Top, HeaderRect.Height));
                return;
            }
            ToggleSort(_layout[c].Column);
            return;
        }
        int index = RowAt(p);
        if (index < 0) return;
        object item = View[index];
        // A click left of the columns toggles the row's tick without changing the selection.
        if (CanTick && p.X < ColumnsLeft)
        {
            SetTicked(item, !_ticked.Contains(item));
            return;
        }
        // Selects first, so SelectionChanged fires before any RowActivated.
        SelectedItem = item;
        long now = Environment.TickCount64;
        // Both clicks must land on the same item by reference, within DoubleClickMillis.
        if (ReferenceEquals(_lastClickItem, item) && now - _lastClickAt <= DoubleClickMillis)
        {
            // Clearing the last item makes a third quick click start a new pair rather than
            // activate again.
            _lastClickItem = null;
            RowActivated?.Invoke(item);
            return;
        }
        _lastClickItem = item;
        _lastClickAt = now;
    }

    /// <summary>
    /// Considers only tickable rows in the view: if all are ticked it unticks them, otherwise it
    /// ticks the rest.
    /// </summary>
    private void ToggleAllTicks()
    {
        var tickable = View.Where(CanTickRow).ToList();
        if (tickable.Count == 0) return;
        bool all = tickable.All(_ticked.Contains);
        bool changed = false;
        foreach (var item in tickable)
            changed |= all ? _ticked.Remove(item) : _ticked.Add(item);
        if (changed) TicksChanged?.Invoke();
    }

    /// <summary>
    /// Returns true only when the scroll or the pan actually moved.
    /// </summary>
    protected internal override bool OnScroll(float delta, float horizontalDelta, KeyModifiers modifiers)
    {
        float before = _scroll, beforePan = _pan;
        // A horizontal delta, or Shift with a vertical wheel, pans instead of scrolling.
        if (Math.Abs(horizontalDelta) > 0.01f || (modifiers & KeyModifiers.Shift) != 0)
        {
            float step = Math.Abs(horizontalDelta) > 0.01f ? horizontalDelta : delta;
            // Subtracting makes a positive delta move left or up; with a delta of 1, _pan 100
            // becomes 60.
            _pan = Math.Clamp(_pan - step * ScrollSpeed, 0f, MaxPan);
        }
        else
        {
            _scroll = Math.Clamp(_scroll - delta * ScrollSpeed, 0f, MaxScroll);
        }
        return Math.Abs(_scroll - before) > 0.01f || Math.Abs(_pan - beforePan) > 0.01f;
    }

    /// <summary>
    /// Keys move the selection within the filtered, sorted view; with an empty view nothing is
    /// handled.
    /// </summary>
    protected internal override bool OnKeyDown(KeyEvent e)
    {
        var view = View;
        if (view.Count == 0) return false;
        int index = _selected is null ? -1 : IndexOfView(_selected);
        switch (e.Key)
        {
            case Key.Up:
                // With no selection, Up picks the last row; at the first row it stays there.
                SelectedItem = view[index < 0 ? view.Count - 1 : Math.Max(0, index - 1)];
                return true;
            case Key.Down:
                // With no selection, index -1 plus 1 picks the first row; at the last row it stays
                // there.
                SelectedItem = view[Math.Min(view.Count - 1, index + 1)];
                return true;
            case Key.Home:
                SelectedItem = view[0];
                return true;
            case Key.End:
                SelectedItem = view[^1];
                return true;
            // Enter and Space need a selected row that is still in the view; otherwise the key is
            // not handled.
            case Key.Enter when index >= 0:
                RowActivated?.Invoke(view[index]);
                return true;
            case Key.Space when CanTick && index >= 0:
                SetTicked(view[index], !_ticked.Contains(view[index]));
                return true;
        }
        return false;
    }

    protected internal override bool OnContextRequested(PointerEvent e)
    {
        // Only a right click inside a visible header, with the chooser on and the grid in a scene,
        // opens the menu.
        if (!ShowColumnChooser || HeaderHeight <= 0 || !HeaderRect.Contains(e.Position) || Scene is not { } scene)
            return false;
        var items = new List<MenuItem>();
        foreach (var column in Columns.Where(c => c.CanHide))
        {
            var item = new MenuItem
            {
                Name = column.Id,
                Text = column.Header.Length > 0 ? column.Header : column.Id,
                IsCheckable = true,
                IsChecked = column.Visible,
                // The last visible column stays: a grid with no columns shows nothing to bring them back by.
                IsEnabled = !column.Visible || Columns.Count(c => c.Visible) > 1,
            };
            // Toggling changes Visible directly; the next Layout resolves the columns again.
            item.Clicked += () => column.Visible = !column.Visible;
            items.Add(item);
        }
        // No menu opens when no column may be hidden.
        if (items.Count == 0) return false;
        scene.OpenContextMenu(items, e.Position);
        return true;
    }

    // ---- The filter popup ---------------------------------------------------------------

    private void OpenFilter(DataGridColumn column, SKRect anchor)
    {
        if (Scene is not { } scene) return;
        var popup = new FilterPopup(this, column, anchor);
        // Light dismiss closes the popup on an outside click; focus goes to its text box for
        // typing at once.
        scene.OpenPopup(popup, null, lightDismiss: true);
        scene.SetFocus(popup.Box);
    }

    /// <summary>The funnel's popup: the operator and the text, applied as typed.</summary>
    private sealed class FilterPopup : Panel
    {
        /// <summary>
        /// The popup offers four of the six operators; a filter using another operator opens with
        /// Contains selected, since FindIndex returns -1 and is clamped to 0.
        /// </summary>
        private static readonly (FilterOperator Op, string Label)[] Operators =
        [
            (FilterOperator.Contains, "Contains"),
            (FilterOperator.StartsWith, "Starts"),
            (FilterOperator.Equals, "Is"),
            (FilterOperator.DoesNotContain, "Excludes"),
        ];

        /// <summary>
        /// The popup keeps the grid and column and writes through SetFilter; it holds no filter
        /// state of its own.
        /// </summary>
        private readonly DataGrid _grid;
        private readonly DataGridColumn _column;
        private readonly SKRect _anchor;
        private readonly SegmentedControl _operator = new() { FontSize = 11.5f };
        private readonly Button _clear = new() { Text = "Clear", Variant = ButtonVariant.Subtle, FontSize = 12f };

        public TextBox Box { get; } = new() { FontSize = 12.5f, Placeholder = "Filter text" };

        public FilterPopup(DataGrid grid, DataGridColumn column, SKRect anchor)
        {
            _grid = grid;
            _column = column;
            _anchor = anchor;
            var current = grid.FilterOf(column.Id);
            foreach (var (_, label) in Operators) _operator.Items.Add(label);
            int opIndex = current is null ? 0 : Array.FindIndex(Operators, o => o.Op == current.Operator);
            _operator.SelectedIndex = Math.Max(0, opIndex);
            Box.Text = current?.Text ?? "";
            // Every edit applies the filter at once, so the view refilters and scrolls to the top
            // as the user types.
            Box.TextChanged += _ => Apply();
            Box.Submitted += _ => Scene?.ClosePopup(this);
            _operator.SelectionChanged += _ => Apply();
            _clear.Clicked += () =>
            {
                // Empty text makes SetFilter remove the column's filter.
                Box.Text = "";
                Apply();
                Scene?.ClosePopup(this);
            };
            Children.Add(_operator);
            Children.Add(Box);
            Children.Add(_clear);
            CornerRadius = 8f;
        }

        /// <summary>
        /// The selected index is clamped into the operator table before use.
        /// </summary>
        private void Apply() =>
            _grid.SetFilter(_column.Id, Operators[Math.Clamp(_operator.SelectedIndex, 0, Operators.Length - 1)].Op, Box.Text);

        protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

        /// <summary>
        /// Sizes itself to 280 by 104 under the header cell, kept 4 pixels inside the scene root's
        /// bounds, or the grid's when there is no root.
        /// </summary>
        public override void Layout()
        {
            const float width = 280f, height = 104f;
            var root = Scene?.Root?.Bounds ?? _grid.Bounds;
            float left = Math.Clamp(_anchor.Left, root.Left + 4f, Math.Max(root.Left + 4f, root.Right - width - 4f));
            float top = _anchor.Bottom + 4f;
            // When it would run past the bottom, it moves above the anchor, but never above the
            // root's top plus 4.
            if (top + height > root.Bottom - 4f) top = Math.Max(root.Top + 4f, _anchor.Top - 4f - height);
            Place(SKRect.Create(left, top, width, height));
            _operator.ArrangeExact(SKRect.Create(Bounds.Left + 10f, Bounds.Top + 10f, width - 20f, 28f));
            Box.ArrangeExact(SKRect.Create(Bounds.Left + 10f, Bounds.Top + 44f, width - 20f, 28f));
            _clear.ArrangeExact(SKRect.Create(Bounds.Right - 10f - 64f, Bounds.Top + 76f, 64f, 24f));
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            // The shadow goes under the background, and the border is drawn over it.
            Elevation.DrawShadow(canvas, Bounds, CornerRadius, Theme.Current.Shadow.Flyout);
            base.OnDraw(canvas);
            using var border = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = Theme.Current.Color.Border, IsAntialias = true };
            canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
        }
    }
}
