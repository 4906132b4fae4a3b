using System;
using System.Collections.Generic;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>The simple virtualized list. Keeps a pool of reusable rows and lets <see cref="ItemTemplate"/>
/// rebind them as the viewport scrolls — 100,000 items cost what the viewport shows, not what the
/// collection holds.</summary>
public class ListView : Panel
{
    private readonly ScrollView _scroller;
    private readonly ItemsHost _host;
    private int _bindVersion;
    private const int Overscan = 2;
    private ItemTemplate _activeTemplate; // the built-in Text() when ItemTemplate is null
    private ItemTemplate? _defaultTemplate; // the built-in Text(), created once

    public ListView()
    {
        IsFocusable = true;
        CornerRadius = 8;
        _host = new ItemsHost(this);
        _scroller = new ScrollView { Content = _host, CornerRadius = 8 };
        Children.Add(_scroller);
    }

    #region Metadata

    /// <summary>The data items. Count changes are detected each frame; after in-place edits call <see cref="Refresh"/>.</summary>
    [Description("The data items. Count changes are detected each frame; after in-place edits call Refresh().")]
    public List<object> Items { get; } = [];

    /// <summary>Uniform height of every row — the basis for virtualization math.</summary>
    [Description("Uniform height of every row — the basis for virtualization math.")]
    public float ItemHeight { get; set; } = 28;

    /// <summary>Draws the surrounding box. False for a list inside a surface that already has one.</summary>
    [Description("Draws the surrounding box. False for a list inside a surface that already has one.")]
    public bool ShowBorder { get; set; } = true;

    /// <summary>Width reserved on the right for the scrollbar. 0 lets rows use the full width.</summary>
    [Description("Width reserved on the right for the scrollbar. 0 lets rows use the full width.")]
    public float ScrollbarGutter { get; set; } = 14;

    /// <summary>Inset around the rows, inside the box. 0 lets the list sit flush in a surface that already pads.</summary>
    [Description("Inset around the rows, inside the box. 0 lets the list sit flush in a surface that already pads.")]
    public float Padding { get; set; } = 4;

    /// <summary>Recipe for item visuals; null uses ItemTemplate.Text() (item.ToString()).</summary>
    [Description("Recipe for item visuals; null uses ItemTemplate.Text() (item.ToString()).")]
    public ItemTemplate? ItemTemplate { get; set; }

    /// <summary>Gap between rows. 0 keeps rows contiguous, which is what the list always drew.</summary>
    [Description("Gap between rows. 0 keeps rows contiguous, which is what the list always drew.")]
    public float ItemSpacing { get; set; }

    /// <summary>Per-item height: (item, index) => height. Null means every row is ItemHeight.</summary>
    [Description("Per-item height: (item, index) => height. Null means every row is ItemHeight.")]
    public Func<object, int, float>? MeasureItem { get; set; }

    private int _cachedCount = -1;
    private int _cachedVersion = -1;

    /// <summary>Prefix-sum index of each row's top edge — rows no longer share one height, so the offset is found by lookup, not multiply. _tops[i] is row i's top; _tops[Count] is the total.</summary>
    private float[]? _tops;
    private float[]? _heights;
    private float _cachedItemHeight;
    private float _cachedSpacing;
    private Func<object, int, float>? _cachedMeasure;

    private void EnsureMetrics()
    {
        int count = Items.Count;
        // The cached index is rebuilt only when the count, height, spacing, measure delegate or
        // bind version changes. An in-place edit that keeps the count does not rebuild it until
        // Refresh bumps _bindVersion.
        if (_tops is not null && _cachedCount == count && _cachedItemHeight == ItemHeight && _cachedSpacing == ItemSpacing && ReferenceEquals(_cachedMeasure, MeasureItem) && _cachedVersion == _bindVersion) return;
        float[] tops = new float[count + 1], heights = new float[count];
        float y = 0;
        // Each row's top is the running sum of the earlier heights plus one spacing per earlier
        // row. Negative measurements are raised to 0, so the tops never decrease and IndexAt's
        // binary search stays valid. With heights 20 and 30 and spacing 4, tops are 0 and 24.
        for (int i = 0; i < count; i++) { tops[i] = y; heights[i] = float.Max(0, MeasureItem?.Invoke(Items[i], i) ?? ItemHeight); y += heights[i] + ItemSpacing; }
        // The spacing added after the last row is taken back, so the total counts gaps only
        // between rows. In the same example the total is 24 + 30 = 54, not 58. An empty list has a
        // total of 0.
        tops[count] = count == 0 ? 0 : y - ItemSpacing;
        // All cache keys are stored only after both arrays are complete. If MeasureItem throws
        // partway, the next call rebuilds instead of trusting a half-filled index.
        _tops = tops; _heights = heights; _cachedCount = count; _cachedItemHeight = ItemHeight; _cachedSpacing = ItemSpacing; _cachedMeasure = MeasureItem; _cachedVersion = _bindVersion;
    }

    /// <summary>Total height of every row plus the gaps between them — what an auto-sizing parent needs.</summary>
    [Description("Total height of every row plus the gaps between them — what an auto-sizing parent needs.")]
    public float ContentHeight { get { EnsureMetrics(); return _tops![Items.Count]; } }

    // Auto-sizing height: the rows plus the insets around them — the ContentHeight an outer
    // scroller or auto-sizing box should reserve. Zero when empty, so a surface-embedded list
    // adds nothing beyond its surface's padding.
    internal float ExtentHeight => Items.Count == 0 ? 0 : Padding * 2 + ContentHeight;

    private int IndexAt(float y) // largest i with _tops[i] <= y, clamped to a valid row.
    {
        EnsureMetrics();
        int count = Items.Count;
        // An empty list returns 0, which is not a valid row. Callers must check Items.Count before
        // indexing with it.
        if (count == 0) return 0;
        int lo = 0, hi = count - 1;
        // The midpoint rounds up so that lo = mid always makes progress. Rounding down would loop
        // forever once hi = lo + 1. With tops 0, 24, 54 and y = 30, this returns 1.
        while (lo < hi) { int mid = (lo + hi + 1) / 2; if (_tops![mid] <= y) lo = mid; else hi = mid - 1; }
        return lo;
    }
    #endregion

    #region Selection

    private int _selectedIndex = -1;

    /// <summary>Index of the selected item, or -1. Raises SelectionChanged and scrolls the row into view.</summary>
    [Description("Index of the selected item, or -1. Raises SelectionChanged and scrolls the row into view.")]
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // The value is clamped to -1..Count-1, so out-of-range input selects the last row or
            // clears the selection rather than throwing. On an empty list, every value becomes -1.
            int clamped = int.Clamp(value, -1, Items.Count - 1);
            // Setting the current index again raises nothing and does not scroll.
            if (clamped == _selectedIndex) return;
            _selectedIndex = clamped;
            SelectionChanged?.Invoke(clamped);
            if (clamped >= 0) ScrollTo(clamped);
        }
    }

    /// <summary>The selected data item, or null.</summary>
    [Description("The selected data item, or null.")]
    public object? SelectedItem => _selectedIndex >= 0 && _selectedIndex < Items.Count ? Items[_selectedIndex] : null;

    /// <summary>Raised when the selection changes, with the new index.</summary>
    [Description("Raised when the selection changes, with the new index.")]
    public event Action<int>? SelectionChanged;

    /// <summary>Raised when Enter is pressed on the selected row, with its index.</summary>
    [Description("Raised when Enter is pressed on the selected row, with its index.")]
    public event Action<int>? ItemInvoked;

    /// <summary>Size the list to its rows (ContentHeight) instead of filling the space the parent offers — for lists that live in a surface or an auto-sizing box.</summary>
    public bool AutoSize { get; set; }

    /// <summary>Make rows that act like buttons: a click both selects the row and fires ItemInvoked — the inner element takes the pointer, so Panel's own activation never sees the click. Off for a plain select-only list.</summary>
    public bool ActivateOnClick { get; set; }

    internal void RaiseItemInvoked(int index) => ItemInvoked?.Invoke(index);

    /// <summary>Re-bind any visible row (its template's BindItem runs again) — call after changing an item in place, since the list cannot see that.</summary>
    public void Refresh() => _bindVersion++;
    private float RowHeight(int index) { EnsureMetrics(); return index >= 0 && index < _heights!.Length ? _heights[index] : ItemHeight; }

    /// <summary>Scroll so the item at index is fully visible.</summary>
    public void ScrollTo(int index)
    {
        EnsureMetrics();
        // The index is clamped so ScrollTo on an empty list reads _tops[0] (0) instead of going
        // out of range. Padding is added because rows start below the top inset.
        float top = Padding + _tops![int.Clamp(index, 0, int.Max(0, Items.Count - 1))], height = _scroller.Bounds.Height;
        // Before the first layout the scroller has no height, so there is no viewport to bring the
        // row into.
        if (height <= 0) return;
        // A row above the viewport is aligned to the top. A row below it is aligned so that its
        // bottom edge meets the viewport's bottom. A row already fully visible leaves the offset
        // unchanged.
        if (top < _scroller.ScrollOffset) _scroller.ScrollOffset = top;
        else if (top + RowHeight(index) > _scroller.ScrollOffset + height) _scroller.ScrollOffset = top + RowHeight(index) - height;
    }
    #endregion

    #region Layout

    /// <summary>Reserves the scrollbar gutter and hosts the scroller across the bounds.</summary>
    public override void Layout()
    {
        // The list sizes itself before arranging the scroller, so the scroller receives the
        // auto-sized bounds in the same pass.
        if (AutoSize && !IsParked) SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, ExtentHeight));
        // The gutter is set before arranging so the content width already excludes the scrollbar
        // space.
        _scroller.ContentInsetRight = ScrollbarGutter;
        _scroller.ArrangeExact(Bounds);
        base.Layout();
    }

    /// <summary>Sizes itself to the list's extent and arranges a pool of row slots over the rows currently in view, rebinding a slot when the row it shows or the bind version changes. IndexAt finds the topmost visible row by searching the prefix-sum index, so variable heights still map to the right rows. A template change rebuilds the pool.</summary>
    private sealed class ItemsHost : UiElement
    {
        public ItemsHost(ListView owner) { ul = owner; _pool = []; }
        private ListView ul;

        private readonly List<RowSlot> _pool;

        public override void Layout()
        {
            int count = ul.Items.Count;
            ul.EnsureMetrics();
            var tops = ul._tops!;
            var heights = ul._heights!;

            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, ul.ExtentHeight));

            // With no ItemTemplate, one built-in Text() template is created once and reused.
            // Creating it on every layout would count as a template change and rebuild the pool
            // each frame.
            ItemTemplate template = ul.ItemTemplate ?? (ul._defaultTemplate ??= ItemTemplate.Text());
            // Rows built by an old template cannot be rebound by a new one, so the whole pool is
            // discarded.
            if (!ReferenceEquals(template, ul._activeTemplate)) { ul._activeTemplate = template; _pool.Clear(); Children.Clear(); }

            float scrollTop = ul._scroller.Bounds.Top, viewportHeight = ul._scroller.Bounds.Height;
            // This converts the viewport position into the content's own coordinates, with 0 at
            // the first row's top, to match _tops.
            float contentTop = scrollTop - Bounds.Top - ul.Padding;
            int first = ul.IndexAt(contentTop), last = ul.IndexAt(contentTop + viewportHeight);
            // Overscan rows above the first visible row are kept bound, so a small scroll reuses
            // them without a rebind.
            int start = int.Max(0, first - ListView.Overscan);
            // The pool covers the visible range plus extra rows, but never more than the rows
            // remaining from start onward. With 100,000 items and 10 visible rows, only about 14
            // slots exist.
            int visibleCount = int.Min(count - start, last - first + 1 + 4);

            // The pool only grows. When fewer rows are needed, the surplus slots are parked below
            // instead of being removed.
            while (_pool.Count < visibleCount)
            {
                RowSlot slot = new(ul) { TemplateChild = template.CreateItem() };
                slot.Children.Add(slot.TemplateChild);
                _pool.Add(slot); Children.Add(slot);
            }

            for (int p = 0; p < _pool.Count; p++)
            {
                RowSlot slot = _pool[p];
                int i = start + p;
                if (p >= visibleCount || i >= count)
                {
                    // Surplus slots get an empty rectangle and are excluded from hit testing. A
                    // parked slot keeps a stale BoundIndex, and this prevents it from taking
                    // clicks.
                    slot.ArrangeExact(SKRect.Empty);
                    slot.IsHitTestVisible = false; continue;
                }

                slot.IsHitTestVisible = true;
                // The slot is placed from the prefix-sum tops, so variable-height rows line up
                // with what IndexAt computed.
                slot.ArrangeExact(SKRect.Create(Bounds.Left + ul.Padding, Bounds.Top + ul.Padding + tops[i], Bounds.Width - ul.Padding * 2, heights[i]));

                // A slot is rebound only when it moves to a different row or Refresh has run. A
                // scroll that keeps a slot on the same row costs no BindItem call.
                if (slot.BoundIndex != i || slot.BindVersion != ul._bindVersion) { slot.BoundIndex = i; slot.BindVersion = ul._bindVersion; template.BindItem(slot.TemplateChild!, ul.Items[i], i); }
            }
            base.Layout();
        }

        /// <summary>
        /// The host paints nothing of its own. The list background shows through, and each slot
        /// paints its own highlight.
        /// </summary>
        protected override void OnDraw(SKCanvas canvas) { }
    }

    /// <summary>One pooled row: draws the selection and hover highlight behind the template's content (the template composes only the content, so the feedback never depends on the recipe), and clicking it selects the row it currently shows. The selected row gets an accent rail on its left edge. Hover tints the row toward the text hue.</summary>
    private sealed class RowSlot(ListView owner) : UiElement
    {
        private ListView um = owner;
        public int BoundIndex = -1, BindVersion = -1;
        public UiElement? TemplateChild;

        public override void Layout()
        {
            if (TemplateChild is UiElement child) child.ArrangeExact(Bounds);
            base.Layout();
        }

        /// <summary>
        /// The click uses the row this slot currently shows, which changes as the pool is rebound
        /// on scroll. The selection is set before ItemInvoked is raised, so handlers see the
        /// clicked row as selected.
        /// </summary>
        protected internal override void OnClick() { um.SelectedIndex = BoundIndex; if (um.ActivateOnClick && BoundIndex >= 0) um.RaiseItemInvoked(BoundIndex); }

        protected override void OnDraw(SKCanvas canvas)
        {
            ThemeData theme = Theme.Current;
            // The highlight is matched by index rather than by slot. A pooled slot therefore shows
            // the selection only while it is bound to the selected row.
            if (um._selectedIndex == BoundIndex)
            {
                using (SKPaint selection = new() { Color = theme.Color.Selection, IsAntialias = true })
                    canvas.DrawRoundRect(Bounds, 5f, 5f, selection);
                using (SKPaint accent = new() { Color = IsEffectivelyEnabled ? theme.Color.Accent : theme.Color.AccentDisabled, IsAntialias = true })
                    canvas.DrawRoundRect(SKRect.Create(Bounds.Left, Bounds.MidY - 8f, 3f, 16f), 1.5f, 1.5f, accent);
            }
            else if (IsHovered && IsEffectivelyEnabled)
                using (SKPaint hover = new() { Color = theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover), IsAntialias = true })
                    canvas.DrawRoundRect(Bounds, 5f, 5f, hover);
        }
    }

    #endregion

    #region Drawing

    /// <summary>Background and border; the border turns to the accent color while the list has focus.</summary>
    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        if (!ShowBorder) return;
        ThemeData theme = Theme.Current;
        using (SKPaint border = new() { Style = SKPaintStyle.Stroke, StrokeWidth = IsFocused ? 2 : 1.5f, Color = !IsEffectivelyEnabled ? theme.Color.BorderDisabled : IsFocused ? theme.Color.Accent : theme.Color.Border, IsAntialias = true })
        canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
    }
    /// <summary>Style the list surface with the theme's Surface (disabled: ControlDisabled). A null Background means the theme decides — so a theme switch repaints; an explicit color wins.</summary>
    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? (IsEffectivelyEnabled ? theme.Color.Surface : theme.Color.ControlDisabled);
    #endregion

    #region Input

    /// <summary>Up/Down/Home/End move the selection (Up from the empty state lands on the last item, Down lands on the first), Enter invokes the selected item, and every other key falls through.</summary>
    protected internal override bool OnKeyDown(KeyEvent e)
    {
        // An empty list handles no keys, so every key reaches the parent.
        if (Items.Count == 0) return false;
        switch (e.Key)
        {
            // Up from no selection wraps to the last item. Otherwise Up stops at 0.
            case Key.Up: SelectedIndex = _selectedIndex < 0 ? Items.Count - 1 : int.Max(0, _selectedIndex - 1); return true;
            // From -1 this selects 0. Past the end, the setter clamps the value to the last item.
            case Key.Down: SelectedIndex = _selectedIndex + 1; return true;
            case Key.Home: SelectedIndex = 0; return true;
            case Key.End: SelectedIndex = Items.Count - 1; return true;
            // Enter with no selection falls through and returns false, so a parent can handle the
            // key.
            case Key.Enter: if (_selectedIndex >= 0) { ItemInvoked?.Invoke(_selectedIndex); return true; } break;
        }
        return false;
    }
    #endregion
}
