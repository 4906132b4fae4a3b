using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using SkiaSharp;

namespace Ixrito;

// ---------------------------------------------------------------------------
// Label
// ---------------------------------------------------------------------------

/// <summary>
/// Static text. Pass a width to ellipsize a single line to fit ("…"); an automatic
/// width (zero) draws the text unclipped. The thin element that makes the framework
/// usable at all in preview/debug UIs.
/// </summary>
public class Label : UiElement
{
    [Description("The text to display (single line, no wrapping).")]
    public string Text { get; set; } = "";

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    [Description("Extra pixels between glyphs — small-caps section labels want ~1.2px (the designs' +0.10em tracking). 0 = normal.")]
    public float Tracking { get; set; }

    [Description("Text color; null follows the theme (Text, or TextDisabled when disabled).")]
    public SKColor? Color { get; set; }

    [Description("Bold weight — the designs' emphasis hierarchy (markup previously had size-only emphasis). Uses the theme's BoldTypeface.")]
    public bool Bold { get; set; }

    [Description("Monospace typeface, for identifiers and codes. Wins over Bold.")]
    public bool Mono { get; set; }

    [Description("Take the size of the measured text rather than a given one. Off by default: a zero-size Bounds is the hide idiom.")]
    public bool AutoSize { get; set; }

    /// <summary>How big the text wants to be, tracking included: one line — the source of AutoSize.</summary>
    public SKSize Measure()
    {
        // The font is built the same way as in OnDraw so the measured size matches what is drawn.
        // Mono wins over Bold.
        var theme = Theme.Current;
        using var font = Mono ? theme.Typography.MonoFont(FontSize)
            : Bold ? theme.Typography.BoldFont(FontSize) : theme.Typography.Font(FontSize);
        // This width is for the untracked string. Tracking is added below.
        float width = font.MeasureText(Text);
        // Tracking is counted per text element rather than per char, so a surrogate pair or a
        // combining sequence adds one gap, not several.
        if (Tracking > 0f && Text.Length > 0)
        {
            int graphemes = 0;
            for (var it = StringInfo.GetTextElementEnumerator(Text); it.MoveNext(); ) graphemes++;
            // Only the gaps between elements are counted. For example, 5 elements at 1.2px
            // tracking add 4 × 1.2 = 4.8px.
            width += Tracking * Math.Max(0, graphemes - 1);
        }
        var metrics = font.Metrics;
        // In Skia, Ascent is negative and Descent is positive, so their difference is the full
        // line height (e.g. -12 and 3 give 15).
        return new SKSize(width, MathF.Round(metrics.Descent - metrics.Ascent));
    }

    public override void Layout()
    {
        // A parked element keeps the size it was given, so a zero-size hide is not undone by
        // auto-sizing.
        if (AutoSize && !IsParked)
        {
            var size = Measure();
            // Only the size changes. The top-left corner stays where the parent put it.
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, size.Width, size.Height));
        }

        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        // Null and empty text draw nothing, and no font is created.
        if (string.IsNullOrEmpty(Text)) return;

        var theme = Theme.Current;
        using var font = Mono ? theme.Typography.MonoFont(FontSize)
            : Bold ? theme.Typography.BoldFont(FontSize) : theme.Typography.Font(FontSize);
        // A disabled label always uses TextDisabled, even when Color is set.
        var color = IsEffectivelyEnabled ? (Color ?? theme.Color.Text) : theme.Color.TextDisabled;

        using var paint = new SKPaint { Color = color, IsAntialias = true };
        var metrics = font.Metrics;
        // This centres the glyph box vertically. Ascent is negative, so subtracting half of Ascent
        // + Descent moves the baseline below MidY.
        float baseline = Bounds.MidY - (metrics.Ascent + metrics.Descent) / 2;
        string txt = Text;

        // A width of zero or less means automatic: the text is drawn unclipped and may overflow
        // Bounds.
        if (Bounds.Width > 0)
        {
            string? fit = TextElide.Fit(txt, font, Bounds.Width);
            // A null result means not even the ellipsis fits, so nothing is drawn.
            if (fit is null) return;
            txt = fit;
        }

        if (Tracking <= 0f)
        {
            GlyphFallback.Draw(canvas, txt, Bounds.Left, baseline, SKTextAlign.Left, font, paint);
            return;
        }

        // Tracked runs draw glyph by glyph (tracking after each one, the CSS
        // letter-spacing shape) — the glyph-fallback draw is per-string only.
        float x = Bounds.Left;
        // The loop steps by text element, the same unit Measure counts, so combined characters are
        // never split across two draws.
        var elements = StringInfo.GetTextElementEnumerator(txt);
        while (elements.MoveNext())
        {
            string g = elements.GetTextElement();
            GlyphFallback.Draw(canvas, g, x, baseline, SKTextAlign.Left, font, paint);
            // The gap is added after every element, including the last. It affects only the pen
            // position, not anything drawn.
            x += GlyphFallback.Measure(g, font) + Tracking;
        }
    }
}

// ---------------------------------------------------------------------------
// LayoutContract — the single source of truth for which layout property applies where
// ---------------------------------------------------------------------------

/// <summary>
/// Which layout properties are meaningful in which container's child slot. The CORE truth:
/// the dock editor previously carried its own ad-hoc copy of this set and the hide-and-gray
/// rule in the roundtrip UI, drifting out of sync — so both now consult this.
/// </summary>
/// <remarks>
/// <para>A property applies when the container works with children in its own terms:
/// <see cref="ChildLayoutStyle.Slot"/> reads the slot size for size and alignment,
/// <see cref="ChildLayoutStyle.Cells"/> places children in an array. A stacked run — the
/// default for stacks and flow panels like tab bars — is the child preferring its own
/// DESIRED size, so a slot size applies only along the secondary axis
/// (<see cref="StackPanel.Orientation"/>; a flow counts as horizontal). The grid placement
/// properties apply only in an array. Everything else applies wherever the child has a
/// slot at all (margins, priority, visibility).</para>
///
/// <para>Callers: the dock editor's property grid filters its layout group with this, and
/// the roundtrip UI hides out-of-contract inputs and reports violations as catalog issues
/// instead of carrying its own copy of the same rule.</para>
/// </remarks>
public static class LayoutContract
{
    /// <summary>
    /// Whether <paramref name="propertyName"/> is meaningful for a child in
    /// <paramref name="container"/>'s slot. Unknown properties and a null container are
    /// contract-free (true).
    /// </summary>
    public static bool IsApplicable(string propertyName, UiElement? container)
    {
        // A null container falls back to the default style, and there is no StackPanel to check,
        // so vertical is false.
        var style = container?.ChildLayout ?? default;
        // Any container that is not a StackPanel counts as horizontal, which includes flow panels.
        bool vertical = container is StackPanel stack && stack.Orientation == Orientation.Vertical;
        // Property names are matched as exact, case-sensitive strings. A renamed property falls
        // through to the last arm and counts as applicable.
        return propertyName switch
        {
            "GridRow" or "GridColumn" or "GridRowSpan" or "GridColumnSpan"
                => style == ChildLayoutStyle.Cells,
            "HorizontalAlignment" or "WidthUnit"
                => style == ChildLayoutStyle.Slot || style == ChildLayoutStyle.Cells
                   || (style == ChildLayoutStyle.Stacked && vertical),
            "HeightUnit" or "VerticalAlignment"
                => style == ChildLayoutStyle.Slot || style == ChildLayoutStyle.Cells
                   || (style == ChildLayoutStyle.Stacked && !vertical),
            _ => true,
        };
    }
}

// ---------------------------------------------------------------------------
// LineGrid — the multi-line column primitive (a worksheet's line items, a table's rows)
// Add/remove with undo is the first consumer.
// ---------------------------------------------------------------------------

/// <summary>
/// One column of a <see cref="LineGrid"/>: an item template for the cell, a fixed width
/// or a share of the free space, and a header.
/// </summary>
public sealed class LineColumn
{
    [Description("The header text.")]
    public string Header { get; set; } = "";

    [Description("Pixels, or Star to share what is left.")]
    public GridLength Width { get; set; } = GridLength.Star(1f);

    public required ItemTemplate Cell { get; set; }
}

/// <summary>
/// An editable list of line rows: a header strip, one row per item (each cell an
/// <see cref="ItemTemplate"/> instance bound to the row object), and an add button when
/// editable. The multi-line column primitive — what a worksheet's line items and a
/// table's rows are made of (the roadmap platform sections point at this): columns are
/// item templates with fixed widths or star shares of the free space, rows are the
/// caller's objects, and add/remove fire <see cref="LinesChanged"/> for undo policies.
/// </summary>
public class LineGrid : Panel
{
    private const float DefaultRowHeight = 30f;
    private const float Gap = 8f;
    private const float RemoveWidth = 28f;

    private readonly Label _header = new() { FontSize = 11.5f, Bold = true, IsHitTestVisible = false };
    private readonly Button _add = new() { Text = "Add line", Variant = ButtonVariant.Subtle, FontSize = 12.5f };
    private readonly List<RowEditor> _editors = [];
    private bool _isReadOnly;

    /// <summary>Creates a line grid with the default chrome.</summary>
    public LineGrid()
    {
        // Header and add button are added once here. Rebuild only ever removes and re-adds row
        // editors, so these two stay in Children.
        Children.Add(_header);
        Children.Add(_add);
        _add.Clicked += AddLine;
    }

    /// <summary>The columns, left to right.</summary>
    [Description("The columns, left to right.")]
    public List<LineColumn> Columns { get; } = [];

    /// <summary>The row objects; each re-binds to its cells on <see cref="Rebuild"/>.</summary>
    public List<object> Rows { get; } = [];

    /// <summary>Height of one line row.</summary>
    [Description("Height of one line row.")]
    public float RowHeight { get; set; } = DefaultRowHeight;

    /// <summary>Creates a fresh row object for the add button; null hides the button.</summary>
    public Func<object>? NewRow { get; set; }

    /// <summary>Whether rows are fixed (no add button, no remove buttons, no editing).</summary>
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set
        {
            if (_isReadOnly == value) return;
            _isReadOnly = value;
            // Rebuild is needed because RowEditor decides at construction whether it has a remove
            // button. Changing the flag alone would leave stale buttons.
            Rebuild();
        }
    }

    /// <summary>Raised after a row is added or removed — the undo-relevant structural edit.</summary>
    public event Action? LinesChanged;

    /// <summary>The add button, exposed so callers can restyle or relabel it.</summary>
    public Button AddButton => _add;

    /// <summary>The height the grid wants: header, one row per line, plus the add row when editable.</summary>
    public float PreferredHeight => RowHeight + Rows.Count * RowHeight
        + (IsReadOnly || NewRow is null ? 0f : RowHeight);

    /// <summary>Rebuilds the row editors from <see cref="Rows"/> (after external row changes).</summary>
    public void Rebuild()
    {
        // Old editors are taken out of Children before new ones are made, so each row has exactly
        // one editor in the tree.
        foreach (var editor in _editors) Children.Remove(editor);
        _editors.Clear();
        foreach (object row in Rows)
        {
            var editor = new RowEditor(this, row);
            _editors.Add(editor);
            Children.Add(editor);
        }

        // The button is shown only when the grid is editable and rows can be created.
        _add.IsVisible = !IsReadOnly && NewRow is not null;
    }

    private void AddLine()
    {
        if (IsReadOnly || NewRow is null) return;
        // The new row goes at the end. Rebuild then recreates every editor, so existing cells are
        // rebound to their row objects.
        Rows.Add(NewRow());
        Rebuild();
        // The event fires after Rebuild, so handlers see the editors already matching Rows.
        LinesChanged?.Invoke();
    }

    private void Remove(object row)
    {
        // A row that is not in Rows, or removed twice, changes nothing and raises no event.
        // Rows.Remove drops the first Equals match.
        if (IsReadOnly || !Rows.Remove(row)) return;
        Rebuild();
        LinesChanged?.Invoke();
    }

    internal float[] Widths(float available)
    {
        var widths = new float[Columns.Count];
        float fixedSum = 0f;
        int stars = 0;
        for (int i = 0; i < Columns.Count; i++)
        {
            // A star column's value is ignored. Every star column gets an equal share, whatever
            // its factor.
            if (Columns[i].Width.Type == GridUnitType.Star) stars++;
            else { widths[i] = Columns[i].Width.Value; fixedSum += widths[i]; }
        }

        // One Gap sits between each pair of adjacent columns. For example, 300px and 3 columns
        // give 300 − 16 = 284px of room.
        float room = available - Gap * Math.Max(0, Columns.Count - 1);
        // Fixed columns keep their width even when they overflow. Star columns then shrink to 0
        // rather than going negative. For example, with 284px of room and 100px fixed, 184px
        // remains for stars, so two stars get 92px each.
        float starRoom = Math.Max(0f, room - fixedSum);
        if (stars > 0)
        {
            float each = starRoom / stars;
            for (int i = 0; i < Columns.Count; i++)
                if (Columns[i].Width.Type == GridUnitType.Star) widths[i] = each;
        }

        return widths;
    }

    /// <summary>
    /// In an editable grid, the remove button and its gap are reserved at the right edge before
    /// columns are sized.
    /// </summary>
    internal float CellRoom(float available) => Math.Max(0f, available - (IsReadOnly ? 0f : RemoveWidth + Gap));

    public override void Layout()
    {
        // Only the count is compared here. After replacing row objects in place without changing
        // the count, call Rebuild to rebind the cells.
        if (_editors.Count != Rows.Count) Rebuild();

        float y = Bounds.Top;
        _header.Arrange(SKRect.Create(Bounds.Left, y, Bounds.Width, RowHeight));
        y += RowHeight;
        foreach (var editor in _editors)
        {
            editor.Arrange(SKRect.Create(Bounds.Left, y, Bounds.Width, RowHeight));
            y += RowHeight;
        }

        // A hidden add button gets an empty rect so it takes no space and no hits.
        _add.Arrange(_add.IsVisible
            ? SKRect.Create(Bounds.Left, y + 2f, 100f, RowHeight - 4f)
            : SKRect.Empty);
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        if (Columns.Count == 0 || Bounds.Width <= 0f) return;

        var theme = Theme.Current;
        using var font = theme.Typography.Font(11.5f);
        using var ink = new SKPaint { Color = theme.Color.TextMuted, IsAntialias = true };
        using var rule = new SKPaint { Color = theme.Color.Border, IsAntialias = true };

        // Header row text, column by column.
        float[] widths = Widths(CellRoom(Bounds.Width));
        float x = Bounds.Left;
        // Header text is not measured. Its baseline is placed at 65% of the row height.
        float textY = Bounds.Top + RowHeight * 0.65f;
        for (int i = 0; i < Columns.Count; i++)
        {
            canvas.DrawText(Columns[i].Header, x, textY, font, ink);
            x += widths[i] + Gap;
        }

        canvas.DrawRect(SKRect.Create(Bounds.Left, Bounds.Top + RowHeight - 1f, Bounds.Width, 1f), rule);
    }

    /// <summary>One line: its cells plus a remove button when editable.</summary>
    private sealed class RowEditor : UiElement
    {
        private readonly LineGrid _owner;
        private readonly object _row;
        private readonly Button? _remove;
        private readonly List<UiElement> _cells = [];

        public RowEditor(LineGrid owner, object row)
        {
            _owner = owner;
            _row = row;
            // Each cell gets its column index. BindItem receives the row object itself, not a copy
            // made here.
            for (int i = 0; i < owner.Columns.Count; i++)
            {
                var cell = owner.Columns[i].Cell.CreateItem();
                owner.Columns[i].Cell.BindItem(cell, row, i);
                _cells.Add(cell);
                Children.Add(cell);
            }

            // A read-only row never gets a remove button, and _remove stays null. This is why
            // IsReadOnly rebuilds every editor.
            if (owner.IsReadOnly) return;
            _remove = new Button { Text = "−", Variant = ButtonVariant.Subtle, FontSize = 13f };
            // The button captures the row object, not an index, so it still removes the right row
            // after other rows are removed.
            _remove.Clicked += () => owner.Remove(row);
            Children.Add(_remove);
        }

        public override void Layout()
        {
            float[] widths = _owner.Widths(_owner.CellRoom(Bounds.Width));
            float x = Bounds.Left;
            // The loop runs over the cells created at construction. Columns added later only
            // appear after Rebuild.
            for (int i = 0; i < _cells.Count; i++)
            {
                _cells[i].Arrange(SKRect.Create(x, Bounds.Top + 2f, widths[i], Bounds.Height - 4f));
                x += widths[i] + Gap;
            }

            _remove?.Arrange(SKRect.Create(Bounds.Right - RemoveWidth, Bounds.Top + 2f, RemoveWidth, Bounds.Height - 4f));
            base.Layout();
        }

        protected override void OnDraw(SKCanvas canvas)
        {
        }

        // The editor is chrome-less: the cells draw their own.
    }
}

// ---------------------------------------------------------------------------
// ListBox
// ---------------------------------------------------------------------------

/// <summary>
/// A scrolling list of single-selectable text items, for pick-from-a-set screens
/// (vocabulary entries, palettes, recent files): keyboard Up/Down/Home/End when
/// focused, click selection, the selected row filled with the accent. Items are
/// strings today — the widget's value type; a template-driven version waits for a
/// consumer that needs rows bigger than one line.
/// </summary>
public class ListBox : Panel
{
    private readonly ScrollView _scroller;
    private readonly StackPanel _list;
    private int _selectedIndex = -1;

    /// <summary>Creates an empty list box, keyboard-focusable with the standard chrome.</summary>
    public ListBox()
    {
        IsFocusable = true;
        CornerRadius = 8f;
        _list = new StackPanel { AutoSize = true, StretchCross = true, Padding = 4f, Spacing = 0f };
        _scroller = new ScrollView { Content = _list, CornerRadius = 8f };
        Children.Add(_scroller);
    }

    protected override SKColor ResolveBackground(ThemeData theme)
        => Background ?? (IsEffectivelyEnabled ? theme.Color.Surface : theme.Color.ControlDisabled);

    /// <summary>The item texts.</summary>
    [Description("The item texts.")]
    public List<string> Items { get; } = [];

    /// <summary>Height of each row.</summary>
    [Description("Height of each row.")]
    public float RowHeight { get; set; } = 28f;

    /// <summary>Text size in logical pixels.</summary>
    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    /// <summary>Index of the selected item, or -1 for none. Raises SelectionChanged.</summary>
    [Description("Index of the selected item, or -1 for none. Raises SelectionChanged.")]
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // The clamp keeps the value between -1 and the last index. With no items, every value
            // becomes -1. An out-of-range Down at the end stays put and raises nothing.
            int clamped = Math.Clamp(value, -1, Items.Count - 1);
            if (clamped == _selectedIndex) return;
            _selectedIndex = clamped;
            // The event fires before scrolling. Handlers see the new index while the old scroll
            // position is still in place.
            SelectionChanged?.Invoke(clamped);
            EnsureSelectedVisible();
        }
    }

    /// <summary>Text of the selected item, or null when nothing is selected.</summary>
    [Description("Text of the selected item, or null when nothing is selected.")]
    public string? SelectedItem
        => _selectedIndex >= 0 && _selectedIndex < Items.Count ? Items[_selectedIndex] : null;

    /// <summary>Raised when the selection changes, with the new index.</summary>
    [Description("Raised when the selection changes, with the new index.")]
    public event Action<int>? SelectionChanged;

    public override void Layout()
    {
        // Re-materialize the rows when the item count changes (selection AT an
        // index survives; a changed item list generally wants a fresh selection).
        if (_list.Children.Count != Items.Count)
        {
            _list.Children.Clear();
            for (int i = 0; i < Items.Count; i++)
                _list.Children.Add(new ItemRow(this, i) { Bounds = SKRect.Create(0f, 0f, 0f, RowHeight) });
        }

        _scroller.ArrangeExact(Bounds);
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        var theme = Theme.Current;
        using var border = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = IsFocused ? 2f : 1.5f,
            Color = !IsEffectivelyEnabled ? theme.Color.BorderDisabled
                : IsFocused ? theme.Color.Accent : theme.Color.Border,
            IsAntialias = true,
        };
        canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
    }

    protected override internal bool OnKeyDown(KeyEvent e)
    {
        // With no items, keys are not handled, so they pass on to other handlers.
        if (Items.Count == 0) return false;
        switch (e.Key)
        {
            case Key.Up:
                // Up with nothing selected jumps to the last item. At index 0 it stays at 0.
                SelectedIndex = _selectedIndex < 0 ? Items.Count - 1 : Math.Max(0, _selectedIndex - 1);
                return true;
            case Key.Down:
                // Down from -1 selects item 0. Past the end, the setter's clamp holds the last
                // item.
                SelectedIndex = _selectedIndex + 1;
                return true;
            case Key.Home:
                SelectedIndex = 0;
                return true;
            case Key.End:
                SelectedIndex = Items.Count - 1;
                return true;
            default:
                return false;
        }
    }

    private void EnsureSelectedVisible()
    {
        // The guard covers a selection set before Layout has created the rows. In that case no
        // scroll happens.
        if (_selectedIndex >= 0 && _selectedIndex < _list.Children.Count)
            _scroller.ScrollIntoView(_list.Children[_selectedIndex].Bounds);
    }

    /// <summary>One row: text plus the selected fill; a click selects it.</summary>
    private sealed class ItemRow : UiElement
    {
        private readonly ListBox _owner;
        private readonly int _index;

        public ItemRow(ListBox owner, int index)
        {
            _owner = owner;
            _index = index;
        }

        protected override internal void OnClick() => _owner.SelectedIndex = _index;

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            bool enabled = IsEffectivelyEnabled;
            // The selection is read live from the owner, so a selection change needs no per-row
            // state.
            bool selected = _owner.SelectedIndex == _index;
            if (selected || (IsHovered && enabled))
            {
                using var fill = new SKPaint
                {
                    Color = selected
                        ? enabled ? theme.Color.Accent : theme.Color.AccentDisabled
                        : theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover),
                    IsAntialias = true,
                };
                canvas.DrawRoundRect(Bounds, 5f, 5f, fill);
            }

            using var font = theme.Typography.Font(_owner.FontSize);
            using var ink = new SKPaint
            {
                Color = !enabled ? theme.Color.TextDisabled : selected ? theme.Color.TextOnAccent : theme.Color.Text,
                IsAntialias = true,
            };
            float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            // The text is drawn unclipped from a 10px inset. The row's rounded rect does not elide
            // long items.
            canvas.DrawText(_owner.Items[_index], Bounds.Left + 10f, baseline, SKTextAlign.Left, font, ink);
        }
    }
}
