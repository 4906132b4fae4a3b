using System;
using System.Collections.Generic;
using System.Globalization;
using SkiaSharp;

namespace Ixrito;

/// <summary>A navigation rail: stacked rows with a filled rounded highlight and an accent bar for the selection, an optional header, named groups, and rows pinned to the bottom. The host arranges <see cref="PreferredWidth"/> for the current <see cref="DisplayMode"/>.</summary>
public class NavigationView : Panel
{
    /// <summary>Width of the active indicator bar.</summary>
    public const float IndicatorWidth = 3f;
    /// <summary>Height of the active indicator bar.</summary>
    public const float IndicatorHeight = 22f;
    /// <summary>How far left of the row the active indicator bar starts (clamped at the rail edge).</summary>
    public const float IndicatorOffset = 4f;
    /// <summary>Icon size drawn for glyph-backed rows in Compact mode.</summary>
    public const float CompactGlyphSize = 20f;
    /// <summary>Size of the constructed fallback for a row with no icon in Compact mode.</summary>
    public const float CompactFallbackSize = 24f;
    /// <summary>Height of a named group's heading band in Expanded mode.</summary>
    public const float GroupHeadingHeight = 26f;
    /// <summary>Height of a named group's divider band in Compact mode.</summary>
    public const float CompactGroupRuleHeight = 15f;

    [System.ComponentModel.Description("Expanded rows (the default), or the Compact icons-only rail. Raises DisplayModeChanged; arrange the control at PreferredWidth to follow.")]
    public NavigationDisplayMode DisplayMode
    {
        get => _displayMode;
        set
        {
            // Assigning the current mode raises no event.
            if (value == _displayMode) return;
            _displayMode = value;
            DisplayModeChanged?.Invoke(value);
        }
    }

    [System.ComponentModel.Description("Opt-in: shows a hamburger button above the items that flips between Expanded and Compact — plain navigation stays the default.")]
    public bool ShowModeToggle { get; set; }

    [System.ComponentModel.Description("The width this control wants for its current display mode — re-arrange on DisplayModeChanged.")]
    public float PreferredWidth => DisplayMode == NavigationDisplayMode.Compact ? CompactWidth : ExpandedWidth;

    /// <summary>The width the panel currently renders at, easing toward <see cref="PreferredWidth"/>; hosts read it to animate the pane.</summary>
    public float AnimatedWidth => _animatedWidth < 0f ? PreferredWidth : _animatedWidth;

    private float _animatedWidth = -1f;

    /// <summary>Eases <see cref="AnimatedWidth"/> toward the current <see cref="PreferredWidth"/>.</summary>
    /// <param name="deltaSeconds">Seconds since the previous tick.</param>
    public override void Update(float deltaSeconds)
    {
        float target = PreferredWidth;
        // A negative value marks "no width yet", so the first tick takes the target directly
        // instead of easing in from nothing.
        _animatedWidth = _animatedWidth < 0f ? target : Animation.Approach(_animatedWidth, target, deltaSeconds, Theme.Current.Motion.Pane);
        // Snap once within 0.05 so the easing actually ends and AnimatedWidth equals
        // PreferredWidth exactly.
        if (System.MathF.Abs(_animatedWidth - target) < 0.05f) _animatedWidth = target;
        base.Update(deltaSeconds);
    }

    [System.ComponentModel.Description("Raised when DisplayMode changes (via the toggle or the property).")]
    public event Action<NavigationDisplayMode> DisplayModeChanged;

    [System.ComponentModel.Description("When true, clicking the active item deselects it (SelectedIndex -1) — the tool-rail collapse gesture.")]
    public bool AllowDeselect { get; set; }

    [System.ComponentModel.Description("Index of the selected item; -1 for none (only reachable when AllowDeselect). Raises SelectionChanged.")]
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // The lower bound is -1 only when AllowDeselect is set. With no items the upper bound
            // becomes 0, so the index still clamps to 0 (or -1).
            int clamped = Math.Clamp(value, AllowDeselect ? -1 : 0, Math.Max(0, Items.Count - 1));
            if (clamped == _selectedIndex) return;
            _selectedIndex = clamped;
            // This asks the next Layout to scroll the new selection into view. Layout clears the
            // flag whether or not it scrolled.
            _revealSelection = true;
            SelectionChanged?.Invoke(clamped);
        }
    }

    [System.ComponentModel.Description("How many trailing items are pinned to the bottom of the rail instead of stacked under the rest. 0 keeps one top-down run.")]
    public int BottomItemCount { get; set; }

    [System.ComponentModel.Description("Raised when the selection changes, with the new index (-1 = deselected).")]
    public event Action<int> SelectionChanged;

    [System.ComponentModel.Description("Raised on every row press, with the pressed index — including a re-press of the selected row. SelectionChanged fires only when the selection moves. Enter/Space on the focused rail invokes the selected row.")]
    public event Action<int> ItemInvoked;

    private int _selectedIndex;
    private NavigationDisplayMode _displayMode;
    private bool _revealSelection;

    [System.ComponentModel.Description("Optional title above the items (Expanded mode only).")]
    public string Header { get; set; } = "";

    [System.ComponentModel.Description("The navigation entries.")]
    public List<NavigationItem> Items { get; } = new();

    [System.ComponentModel.Description("Width the host should arrange in Expanded mode (see PreferredWidth).")]
    public float ExpandedWidth { get; set; } = 220;

    [System.ComponentModel.Description("Width the host should arrange in Compact mode (see PreferredWidth).")]
    public float CompactWidth { get; set; } = 48;

    [System.ComponentModel.Description("Row pitch in BOTH display modes — rows stack with no gap between them.")]
    public float ItemHeight { get; set; } = 36;

    /// <summary>Each named group's caption and the band it occupies, filled by <see cref="Layout"/>.</summary>
    internal List<(string Group, SKRect Rect)> GroupHeadings { get; } = new();

    public NavigationView()
    {
        IsFocusable = true;
    }

    /// <summary>Enter or Space invokes the selected row.</summary>
    protected internal override bool OnKeyDown(KeyEvent e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Space) return false;
        // With nothing selected the key goes unhandled and passes on.
        if (_selectedIndex < 0 || _selectedIndex >= Items.Count) return false;
        ItemClicked(_selectedIndex);
        return true;
    }

    /// <summary>Logical pixels one wheel click moves the navigation rows.</summary>
    public const float ScrollStep = 40f;

    /// <summary>The band between the toggle row and the pinned-bottom block where the scrolling rows render.</summary>
    internal SKRect ScrollViewport { get; private set; }

    /// <summary>Current translation of the scrolling rows, in [0, MaxScrollOffset].</summary>
    internal float ScrollOffset { get; set; }

    /// <summary>Total height of the scrolling rows (including group headings) minus the viewport height, never below 0.</summary>
    internal float MaxScrollOffset { get; private set; }

    private bool IsScrolling => MaxScrollOffset > 0f;

    /// <summary>Whether the child at this index belongs to the scrolling rows (neither the toggle nor the pinned-bottom block).</summary>
    private bool InScrollingRun(int child)
    {
        int firstRow = ShowModeToggle ? 1 : 0;
        // This must match the bottomStart computed in Layout, or drawing and hit-testing will
        // disagree with where rows were arranged.
        int bottomStart = Children.Count - Math.Clamp(BottomItemCount, 0, Items.Count);
        return child >= firstRow && child < bottomStart;
    }

    /// <summary>Scrolls the rows by the wheel delta, clamped to [0, MaxScrollOffset]; returns false when all rows fit.</summary>
    protected internal override bool OnScroll(float delta)
    {
        if (!IsScrolling) return false;
        // A positive wheel delta decreases the offset, which moves the content toward its top. One
        // click moves it by ScrollStep.
        ScrollOffset = Math.Clamp(ScrollOffset - delta * ScrollStep, 0f, MaxScrollOffset);
        Layout();
        return true;
    }

    /// <summary>Draws the rail and its rows, clipping the scrolling rows to <see cref="ScrollViewport"/>, plus a scroll thumb at the right edge while the rows overflow.</summary>
    public override void Draw(SKCanvas canvas)
    {
        if (Bounds.Width <= 0 && Bounds.Height <= 0) return;
        if (!IsVisible) return;
        OnDraw(canvas);
        for (int i = 0; i < Children.Count; i++)
        {
            if (IsScrolling && InScrollingRun(i))
            {
                canvas.Save();
                canvas.ClipRect(ScrollViewport);
                Children[i].Draw(canvas);
                canvas.Restore();
            }
            else
            {
                Children[i].Draw(canvas);
            }
        }
        if (IsScrolling)
        {
            float viewH = ScrollViewport.Height;
            // The thumb length is proportional to the visible fraction of the content, with a
            // minimum of CompactFallbackSize. Example: a 200-high view with 100 of overflow gives
            // 200 * 200 / 300 ≈ 133.3. The division below can't hit zero because IsScrolling
            // requires MaxScrollOffset > 0.
            float thumbH = Math.Max(CompactFallbackSize, viewH * viewH / (viewH + MaxScrollOffset));
            // The thumb travels the free track (viewH - thumbH) in proportion to ScrollOffset /
            // MaxScrollOffset.
            float thumbTop = ScrollViewport.Top + (viewH - thumbH) * (ScrollOffset / MaxScrollOffset);
            using var p = new SKPaint { IsAntialias = true, Color = Theme.Current.Color.Border };
            canvas.DrawRoundRect(SKRect.Create(Bounds.Right - 4, thumbTop, 3, thumbH), 1.5f, 1.5f, p);
        }
    }

    /// <summary>Hit-tests the children in reverse order; a scrolling row only counts when the point lies inside <see cref="ScrollViewport"/>.</summary>
    public override UiElement FindElementAt(SKPoint point)
    {
        if (!IsVisible) return null;
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            // Points outside the viewport skip the scrolling rows, so the clipped-off part of a
            // partly visible row can't be clicked.
            if (IsScrolling && InScrollingRun(i) && !ScrollViewport.Contains(point.X, point.Y)) continue;
            UiElement found = Children[i].FindElementAt(point);
            if (found != null) return found;
        }
        return HitTest(point) ? this : null;
    }

    /// <summary>
    /// A heading starts wherever the ordinal group name differs from the previous item's. A name
    /// that comes back after another group gets a second heading, and an empty name never gets one.
    /// </summary>
    private bool StartsGroup(int index) =>
        Items[index].Group.Length > 0
        && (index == 0 || !string.Equals(Items[index - 1].Group, Items[index].Group, StringComparison.Ordinal));

    internal void ItemClicked(int index)
    {
        // Re-pressing the selected row clears the selection only when AllowDeselect is set.
        // ItemInvoked fires after any SelectionChanged, including for a re-press.
        SelectedIndex = AllowDeselect && index == _selectedIndex ? -1 : index;
        ItemInvoked?.Invoke(index);
    }

    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

    public override void Layout()
    {
        // Rows are rebuilt only when the child count changes. ItemRow holds an index rather than
        // an item, so edits made in place show up without a rebuild.
        int expectedChildren = Items.Count + (ShowModeToggle ? 1 : 0);
        if (Children.Count != expectedChildren)
        {
            Children.Clear();
            if (ShowModeToggle) Children.Add(new ToggleRow(this));
            for (int i = 0; i < Items.Count; i++) Children.Add(new ItemRow(this, i));
        }

        bool compact = DisplayMode == NavigationDisplayMode.Compact;
        int firstRow = ShowModeToggle ? 1 : 0;
        int bottomCount = Math.Clamp(BottomItemCount, 0, Items.Count);
        int bottomStart = Children.Count - bottomCount;
        float groupHeadingHeight = compact ? CompactGroupRuleHeight : GroupHeadingHeight;
        int rowGroupStarts = 0;
        // StartsGroup takes an item index, so child indices are shifted back by the toggle slot.
        for (int i = firstRow; i < bottomStart; i++)
            if (StartsGroup(i - firstRow))
                rowGroupStarts++;
        GroupHeadings.Clear();
        float verticalPadding = compact ? 6f : 8f;
        float rowHeight = ItemHeight;
        SKRect RowAt(float top) => compact
            ? SKRect.Create(Bounds.Left, top, Bounds.Width, rowHeight)
            : SKRect.Create(Bounds.Left + 8, top, Bounds.Width - 16, rowHeight);
        // The 34-pixel band for the header is reserved only in Expanded mode with a non-empty
        // header, matching OnDraw, which draws the header only in that case.
        float y = Bounds.Top + verticalPadding + (!compact && Header.Length > 0 ? 34 : 0);
        for (int i = 0; i < firstRow; i++)
        {
            // The tooltip names the action the toggle performs, which is the opposite of the
            // current mode.
            Children[i].Tooltip = compact ? "Expand" : "Collapse";
            Children[i].Arrange(RowAt(y));
            y += rowHeight;
        }
        float viewportTop = y;

        // Rows above the pinned-bottom block stack from viewportTop and shift by -ScrollOffset; the pinned rows stay at the bottom.
        float rowRunContentHeight = (bottomStart - firstRow) * rowHeight + rowGroupStarts * groupHeadingHeight;
        float lowerSlotsTop = Bounds.Bottom - verticalPadding - bottomCount * rowHeight;
        // The Max keeps the viewport height at zero or more when the pinned rows would reach above
        // the toggle or header.
        float viewportBottom = Math.Max(viewportTop, bottomCount > 0 ? lowerSlotsTop : Bounds.Bottom - verticalPadding);
        ScrollViewport = SKRect.Create(Bounds.Left, viewportTop, Bounds.Width, viewportBottom - viewportTop);
        MaxScrollOffset = Math.Max(0f, rowRunContentHeight - ScrollViewport.Height);
        if (_revealSelection && MaxScrollOffset > 0f)
        {
            int selectedChild = _selectedIndex + firstRow;
            if (selectedChild >= firstRow && selectedChild < bottomStart)
            {
                float selectedTop = 0f;
                // Offset of the selected row within the scrolling content. It counts every group
                // heading up to and including the selected row's own, and every row before it.
                // Example with rows of 36 and headings of 26, where items 0 and 2 start groups and
                // item 2 is selected: 26 + 36 + 36 + 26 = 124.
                for (int j = firstRow; j <= selectedChild; j++)
                {
                    if (StartsGroup(j - firstRow)) selectedTop += groupHeadingHeight;
                    if (j < selectedChild) selectedTop += rowHeight;
                }
                float selectedGroupHeights = StartsGroup(selectedChild - firstRow) ? groupHeadingHeight : 0f;
                // When scrolling up, stop above the selected row's own heading so its caption
                // stays in view. In the example that gives 124 - 26 = 98. Scrolling down only
                // needs the row's bottom edge to be visible.
                if (selectedTop - selectedGroupHeights < ScrollOffset) ScrollOffset = selectedTop - selectedGroupHeights;
                else if (selectedTop + rowHeight > ScrollOffset + ScrollViewport.Height)
                    ScrollOffset = selectedTop + rowHeight - ScrollViewport.Height;
            }
        }
        // The request is cleared even when nothing scrolls, so a stale reveal can't jump the list
        // after a later resize.
        _revealSelection = false;
        // This clamp also covers content that shrank or a viewport that grew since the last
        // layout.
        ScrollOffset = Math.Clamp(ScrollOffset, 0f, MaxScrollOffset);

        y = viewportTop - ScrollOffset;
        for (int i = firstRow; i < bottomStart; i++)
        {
            // Labels are hidden in Compact mode, so only there does the row carry its text as a
            // tooltip.
            Children[i].Tooltip = compact ? Items[i - firstRow].Text : null;
            if (StartsGroup(i - firstRow))
            {
                GroupHeadings.Add((Items[i - firstRow].Group, SKRect.Create(Bounds.Left, y, Bounds.Width, groupHeadingHeight)));
                y += groupHeadingHeight;
            }
            SKRect row = RowAt(y);
            // A row lying wholly outside the viewport is arranged to an empty rect so it can be
            // neither hit nor drawn past the clip. A row that is only partly visible keeps its
            // full rect, and Draw clips it to the viewport.
            Children[i].Arrange(row.Bottom <= ScrollViewport.Top || row.Top >= ScrollViewport.Bottom ? SKRect.Empty : row);
            y += rowHeight;
        }
        // The pinned block sits flush with the bottom padding but never above viewportTop, so it
        // can't overlap the toggle row. When no rows are pinned, the loop below doesn't run and y
        // is left alone.
        y = bottomCount > 0 ? Math.Max(lowerSlotsTop, viewportTop) : y;
        for (int i = bottomStart; i < Children.Count; i++)
        {
            Children[i].Tooltip = compact ? Items[i - firstRow].Text : null;
            Children[i].Arrange(RowAt(y));
            y += rowHeight;
        }
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        DrawGroupHeadings(canvas);
        if (Header.Length == 0 || DisplayMode == NavigationDisplayMode.Compact) return;
        var theme = Theme.Current;
        using var font = theme.Typography.Font(CompactGroupRuleHeight);
        using var paint = new SKPaint
        {
            Color = IsEffectivelyEnabled ? theme.Color.Text : theme.Color.TextDisabled,
            IsAntialias = true
        };
        canvas.DrawText(Header, Bounds.Left + 16, Bounds.Top + GroupHeadingHeight, SKTextAlign.Left, font, paint);
    }

    /// <summary>Color of the Compact-mode group divider.</summary>
    internal static SKColor CompactGroupRuleColor(ThemeData theme) => theme.Color.TextDisabled;

    /// <summary>Draws each group's heading — an uppercase caption in Expanded mode, a thin rule in Compact mode — clipped to <see cref="ScrollViewport"/> while the rows scroll.</summary>
    private void DrawGroupHeadings(SKCanvas canvas)
    {
        if (GroupHeadings.Count == 0) return;
        canvas.Save();
        // Headings are clipped only while the rows overflow. Otherwise they sit inside the bounds
        // anyway.
        if (IsScrolling) canvas.ClipRect(ScrollViewport);
        try { DrawGroupHeadingsUnclipped(canvas); }
        finally { canvas.Restore(); }
    }

    private void DrawGroupHeadingsUnclipped(SKCanvas canvas)
    {
        var theme = Theme.Current;
        using var paint = new SKPaint { IsAntialias = true };
        if (DisplayMode == NavigationDisplayMode.Compact)
        {
            paint.Color = CompactGroupRuleColor(theme);
            foreach (var (_, heading) in GroupHeadings)
                canvas.DrawRect(SKRect.Create(heading.Left + 12f, heading.MidY - 0.5f, heading.Width - CompactFallbackSize, 1f), paint);
            return;
        }
        paint.Color = IsEffectivelyEnabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
        using var font = theme.Typography.SemiBoldFont(11f);
        foreach (var (group, heading) in GroupHeadings)
        {
            float baseline = heading.Top + 16f - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            float x = heading.Left + CompactGlyphSize;
            // Text elements keep combining sequences whole. Each one is advanced by its measured
            // width plus 1.2 of tracking.
            var glyphs = StringInfo.GetTextElementEnumerator(group.ToUpperInvariant());
            while (glyphs.MoveNext())
            {
                string glyph = (string)glyphs.Current;
                GlyphFallback.Draw(canvas, glyph, x, baseline, SKTextAlign.Left, font, paint);
                x += GlyphFallback.Measure(glyph, font) + 1.2f;
            }
        }
    }

    // Mode toggle: a hamburger button at the top of the rail that flips between Expanded and Compact.
    private sealed class ToggleRow : UiElement
    {
        private NavigationView _owner;

        public ToggleRow(NavigationView owner) => _owner = owner;

        protected internal override void OnClick() =>
            _owner.DisplayMode = _owner.DisplayMode == NavigationDisplayMode.Compact ? NavigationDisplayMode.Expanded : NavigationDisplayMode.Compact;

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            using var hover = new SKPaint { IsAntialias = true };
            if (IsPressed || IsHovered)
            {
                hover.Color = IsPressed ? theme.Color.SurfacePressed : theme.Color.SurfaceHover;
                canvas.DrawRoundRect(Bounds, 6, 6, hover);
            }
            SKColor glyphColor = IsEffectivelyEnabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
            SKRect glyphRect = _owner.DisplayMode == NavigationDisplayMode.Compact
                ? SKRect.Create(Bounds.MidX - 9, Bounds.MidY - 9, 18, 18)
                : SKRect.Create(Bounds.Left + 12, Bounds.MidY - 8, 16, 16);
            IconRenderer.Draw(canvas, IconGlyph.Menu, glyphRect, glyphColor, 1.6f);
        }
    }

    private sealed class ItemRow : UiElement
    {
        private NavigationView _owner;
        private int _index;

        public ItemRow(NavigationView owner, int index)
        {
            _owner = owner;
            _index = index;
        }

        protected internal override void OnClick() => _owner.ItemClicked(_index);

        private float _hoverMix;

        /// <summary>Eases the hover wash only — the selection state snaps (a settings rail's current page reads immediately).</summary>
        /// <param name="deltaSeconds">Seconds since the previous tick.</param>
        public override void Update(float deltaSeconds)
        {
            _hoverMix = Animation.Approach(_hoverMix, IsHovered && IsEffectivelyEnabled ? 1f : 0f, deltaSeconds, Theme.Current.Motion.StateChange);
            base.Update(deltaSeconds);
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            // This guards against Items shrinking before the next Layout rebuilds the rows.
            if (_index >= _owner.Items.Count) return;
            var theme = Theme.Current;
            bool enabled = IsEffectivelyEnabled;
            NavigationItem item = _owner.Items[_index];
            bool selected = _owner.SelectedIndex == _index;

            using var fill = new SKPaint { IsAntialias = true };
            // Selection IS the strong tone over the surface (and over its own hover); otherwise the hover wash.
            if (selected || _hoverMix > 0.02f)
            {
                var rowSurface = theme.Color.Surface;
                fill.Color = selected
                    ? theme.Interaction.HoverColor(rowSurface, theme.Color.Text, theme.Color.SurfaceHover)
                    : Animation.Lerp(rowSurface, theme.Interaction.HoverColor(rowSurface, theme.Color.Text, theme.Color.SurfaceHover), _hoverMix);
                canvas.DrawRoundRect(Bounds, 6, 6, fill);
            }
            bool compact = _owner.DisplayMode == NavigationDisplayMode.Compact;
            // Active indicator: a bar just left of the row, clamped at the rail edge.
            if (selected)
            {
                fill.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
                // In Compact mode the row's left edge equals the rail's, so the bar lands at the
                // rail edge. In Expanded mode the row is inset 8, so the bar starts 4 inside the
                // rail.
                float indicatorLeft = Math.Max(_owner.Bounds.Left, Bounds.Left - NavigationView.IndicatorOffset);
                canvas.DrawRoundRect(SKRect.Create(indicatorLeft, Bounds.MidY - NavigationView.IndicatorHeight / 2f, NavigationView.IndicatorWidth, NavigationView.IndicatorHeight), 1.5f, 1.5f, fill);
            }
            SKColor ink = !enabled ? theme.Color.TextDisabled
                : selected ? theme.Color.AccentText : theme.Color.TextMuted;
            // An item's own glyph color applies only while the row is enabled and not selected.
            // Otherwise the glyph uses the text ink.
            SKColor glyphColor = enabled && !selected ? (item.GlyphColor ?? ink) : ink;
            if (compact)
            {
                if (item.Glyph == IconGlyph.None)
                {
                    DrawCompactFallback(canvas, item.Text, ink);
                    return;
                }
                IconRenderer.Draw(canvas, item.Glyph, SKRect.Create(Bounds.MidX - 10, Bounds.MidY - 10, NavigationView.CompactGlyphSize, NavigationView.CompactGlyphSize), glyphColor, 1.7f);
                return;
            }
            IconRenderer.Draw(canvas, item.Glyph, SKRect.Create(Bounds.Left + 12, Bounds.MidY - 8, 16, 16), glyphColor, 1.5f);
            using var font = theme.Typography.Font(13.5f);
            using var label = new SKPaint { Color = ink, IsAntialias = true };
            // SkiaSharp's ascent is negative, so subtracting half of (ascent + descent) from MidY
            // centers the glyph box vertically on the row.
            float baselineY = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            canvas.DrawText(item.Text, Bounds.Left + 38, baselineY, SKTextAlign.Left, font, label);
        }

        /// <summary>Compact-mode stand-in for a row without an icon: the label's first character, uppercased in the ink tone and centered in a <see cref="NavigationView.CompactFallbackSize"/> box.</summary>
        private void DrawCompactFallback(SKCanvas canvas, string label, SKColor color)
        {
            // The label is trimmed and only its first text element is used. A null, empty or
            // whitespace-only label draws nothing.
            var glyphs = StringInfo.GetTextElementEnumerator((label ?? "").Trim());
            if (!glyphs.MoveNext()) return;
            string glyph = ((string)glyphs.Current).ToUpperInvariant();
            var theme = Theme.Current;
            var box = SKRect.Create(Bounds.MidX - NavigationView.CompactFallbackSize / 2f, Bounds.MidY - NavigationView.CompactFallbackSize / 2f, NavigationView.CompactFallbackSize, NavigationView.CompactFallbackSize);
            using var font = theme.Typography.SemiBoldFont(14f);
            using var paint = new SKPaint { Color = color, IsAntialias = true };
            float baselineY = box.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            GlyphFallback.Draw(canvas, glyph, box.MidX, baselineY, SKTextAlign.Center, font, paint);
        }
    }
}
