using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The app's command bar: primary commands render as buttons (glyph-only when
/// unlabelled) as far as the width allows, and the ones that do not fit move into
/// the overflow (…) menu together with the secondary commands. With
/// <see cref="Wrap"/> they wrap onto further rows instead.
/// </summary>
public class CommandBar : Panel
{
    /// <summary>Height budget of one wrapped row of command buttons.</summary>
    public const float WrapLineHeight = 28f;
    /// <summary>Vertical gap between wrapped rows.</summary>
    public const float WrapLineGap = 8f;
    /// <summary>
    /// Cell width from the last arrangement made in the same frame; kept across layouts so a
    /// self-sized bar does not shrink its own limit to its previous content width.
    /// </summary>
    float _cellWidth;

    /// <summary>When true, the bar self-sizes to its items (e.g. embedded in a header); otherwise it fills the rect it is given.</summary>
    [Description("When true, the bar self-sizes to its items (e.g. embedded in a header); otherwise it fills the rect it is given.")]
    public bool AutoSize { get; set; }

    /// <summary>Intrinsic height when auto-sizing and no height was given.</summary>
    public const float IntrinsicHeight = 40f;

    /// <summary>
    /// Overflow button width; with its 6 gap it is the room reserved at the right edge whenever the
    /// ⋯ is shown.
    /// </summary>
    const float OverflowWidth = 36f;

    /// <summary>
    /// With <see cref="AutoSize"/>, never be wider than the cell the bar is
    /// actually arranged into: verbs that do not fit move into the overflow (…),
    /// which stays inside the cell. For a bar whose cell width its container
    /// decides (the blade's action row) rather than its content; leave false in
    /// an Auto column to self-size.
    /// </summary>
    [Description("With AutoSize, never be wider than the cell the bar is arranged into: verbs that do not fit move into the overflow (…), which stays inside the cell. For a bar whose cell width its container decides; leave false in an Auto column.")]
    public bool FitsCell { get; set; }

    /// <summary>
    /// With <see cref="FitsCell"/>, wrap primaries that do not fit onto further
    /// lines (the blade action row) instead of moving them behind the ⋯.
    /// </summary>
    [Description("With FitsCell, wrap primaries that do not fit onto further lines (the blade action row) instead of moving them behind the ⋯.")]
    public bool Wrap { get; set; }

    /// <summary>Height that <paramref name="lines"/> wrapped rows of command buttons occupy.</summary>
    public static float WrappedRowHeight(int lines)
        => Math.Max(1, lines) * WrapLineHeight + (Math.Max(1, lines) - 1) * WrapLineGap;

    /// <summary>Rows the last layout filled.</summary>
    public int Lines { get; private set; } = 1;

    /// <summary>Raised with the item's key or name whenever a command is invoked, from the strip or the overflow (…) menu.</summary>
    public event Action<string>? ItemInvoked;

    /// <summary>
    /// Used by buttons and overflow menu items so every invocation, wherever it comes from, reaches
    /// ItemInvoked exactly once.
    /// </summary>
    internal void RaiseItemInvoked(string name) => ItemInvoked?.Invoke(name);

    /// <summary>Commands rendered as buttons in the strip.</summary>
    [Description("Commands rendered as buttons in the strip.")]
    public List<CommandBarItem> PrimaryItems { get; } = new();

    /// <summary>Commands tucked into the overflow (…) menu.</summary>
    [Description("Commands tucked into the overflow (…) menu.")]
    public List<MenuItem> SecondaryItems { get; } = new();

    readonly List<CommandBarItem> _overflowed = new();
    readonly HashSet<MenuItem> _hooked = new();

    /// <summary>The primaries that did not fit in the last layout; the ⋯ menu builds from these.</summary>
    public IReadOnlyList<CommandBarItem> OverflowedItems => _overflowed;

    /// <summary>
    /// Builds fresh menu items on each open from the current overflowed primaries, followed by the
    /// secondaries as they stand.
    /// </summary>
    List<MenuItem> OverflowMenu()
    {
        var menu = new List<MenuItem>(_overflowed.Count + SecondaryItems.Count);
        foreach (var commandBarItem in _overflowed)
        {
            // Local copy so each Clicked handler keeps its own item rather than the loop variable.
            var captured = commandBarItem;
            var item = new MenuItem
            {
                Name = captured.Key,
                Text = captured.Text.Length > 0 ? captured.Text : captured.Key,
                Glyph = captured.Glyph,
                GlyphColor = captured.GlyphColor,
                IsEnabled = captured.IsEnabled,
                Tooltip = captured.Tooltip.Length == 0 ? null : captured.Tooltip
            };
            item.Clicked += () =>
            {
                // Checked again at click time because the item may have been disabled after the
                // menu was built.
                if (!captured.IsEnabled) return;
                captured.RaiseClicked();
                RaiseItemInvoked(captured.Key);
            };
            menu.Add(item);
        }
        menu.AddRange(SecondaryItems);
        return menu;
    }

    /// <summary>
    /// Secondary items are subscribed once each; the set stops a second handler being attached when
    /// Layout runs again, which would raise ItemInvoked twice.
    /// </summary>
    void HookSecondary()
    {
        foreach (var item in SecondaryItems)
        {
            if (!_hooked.Add(item)) continue;
            var captured = item;
            // Secondaries report their Name, or their Text when the Name is empty.
            captured.Clicked += () => ItemInvoked?.Invoke(captured.Name.Length > 0 ? captured.Name : captured.Text);
        }
    }

    protected override SKColor ResolveBackground(ThemeData theme) => Background ?? SKColors.Transparent;

    #region Layout

    public override void Layout()
    {
        HookSecondary();
        // Only an arrangement made this frame is trusted as the cell.
        if (FitsCell && WasArrangedThisFrame && Bounds.Width > 0) _cellWidth = Bounds.Width;
        // A cell limit only applies when FitsCell and AutoSize are both set and a width has been
        // recorded; otherwise null leaves the bar unbounded or at its own bounds.
        var cell = FitsCell && AutoSize && _cellWidth > 0 ? _cellWidth : (float?)null;
        float[] widths;
        // The right edge primaries may reach: the cell's when within one,
        // otherwise the space it was arranged into, or unbounded when it
        // computes its own size; less the room for the overflow button.
        float Offered(bool withOverflow)
        {
            // Reserved room is the overflow width plus its 6 gap, e.g. 36 + 6 = 42.
            var reserved = withOverflow ? OverflowWidth + 6f : 0f;
            if (cell is { } c) return Bounds.Left + c - 6f - reserved;
            if (AutoSize || Bounds.Width <= 0) return float.MaxValue;
            return Bounds.Right - 6f - reserved;
        }

        // The count of primaries that fit from the bar's Left within `offered`,
        // laid end to end with a gap of 4.
        int Fitting(float offered)
        {
            var reach = Bounds.Left + 6f;
            for (var i = 0; i < widths.Length; i++)
            {
                // Returns the index of the first primary that would cross the edge, so primaries
                // only ever overflow from the tail and keep their order.
                if (reach + widths[i] > offered) return i;
                reach += widths[i] + 4f;
            }
            return widths.Length;
        }

        using var font = Theme.Current.Typography.Font(13f);
        // Buttons are inset 6 above and below; for a 40 high bar that is 28, the same as
        // WrapLineHeight.
        var height = (Bounds.Height > 0 ? Bounds.Height : IntrinsicHeight) - 12f;
        widths = new float[PrimaryItems.Count];
        // A glyph-only button is square plus 4; a labelled one is the text start (12, or 32 with a
        // glyph) plus the text width plus 12 of right padding.
        for (var i = 0; i < PrimaryItems.Count; i++)
            widths[i] = PrimaryItems[i].Text.Length == 0
                ? height + 4f
                : TextLeft(PrimaryItems[i]) + font.MeasureText(PrimaryItems[i].Text) + 12f;

        // Wrapping needs a known cell width; without one the bar falls back to single-row
        // overflow.
        if (Wrap && cell is { } cell2) { LayoutWrapped(font, cell2); return; }

        Lines = 1;
        // With secondaries the ⋯ is always shown, so room for it is reserved from the first fit.
        var fit = Fitting(Offered(SecondaryItems.Count > 0));
        // Without secondaries the ⋯ only appears once something overflows, so
        // refit with room reserved for it.
        if (fit < PrimaryItems.Count && SecondaryItems.Count == 0) fit = Fitting(Offered(true));
        _overflowed.Clear();
        for (var i = fit; i < PrimaryItems.Count; i++) _overflowed.Add(PrimaryItems[i]);
        var hasOverflow = SecondaryItems.Count > 0 || _overflowed.Count > 0;

        var required = PrimaryItems.Count + (hasOverflow ? 1 : 0);
        // Children are rebuilt only when the count or the presence of the ⋯ changes; buttons refer
        // to primaries by index, so otherwise they are reused.
        if (Children.Count != required || (Children.Count > 0 && Children[^1] is OverflowButton) != hasOverflow)
        {
            Children.Clear();
            for (var i = 0; i < PrimaryItems.Count; i++) Children.Add(new CommandButton(this, i));
            if (hasOverflow) Children.Add(new OverflowButton(this));
        }

        var x = Bounds.Left + 6f;
        for (var i = 0; i < PrimaryItems.Count; i++)
        {
            // Overflowed primaries keep their child slot so indices stay aligned, but are hidden
            // and given an empty rect.
            if (i >= fit)
            {
                Children[i].ArrangeExact(SKRect.Empty);
                Children[i].IsVisible = false;
                continue;
            }
            Children[i].IsVisible = true;
            Children[i].ArrangeExact(SKRect.Create(x, Bounds.Top + 6f, widths[i], height));
            Children[i].Tooltip = PrimaryItems[i].Tooltip.Length == 0 ? null : PrimaryItems[i].Tooltip;
            Children[i].IsEnabled = PrimaryItems[i].IsEnabled;
            x += widths[i] + 4f;
        }

        if (AutoSize)
        {
            // x already includes the trailing 4 gap after the last button; 2 is added when no ⋯
            // follows, otherwise the ⋯ width plus 6.
            var natural = x - Bounds.Left + (hasOverflow ? OverflowWidth + 6f : 2f);
            // Clamped so the bar, ⋯ included, never grows past the recorded cell.
            if (cell is { } snap) natural = Math.Min(natural, snap);
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, natural, Bounds.Height > 0 ? Bounds.Height : IntrinsicHeight));
        }
        // The ⋯ is placed after SelfSize so it sits against the right edge of the final bounds,
        // which may have just changed.
        if (hasOverflow) Children[^1].ArrangeExact(SKRect.Create(Bounds.Right - 6f - OverflowWidth, Bounds.MidY - height / 2f, OverflowWidth, height));
        base.Layout();
    }

    /// <summary>
    /// Shelf-packed rows of gap-4 buttons at <see cref="WrapLineHeight"/> with
    /// <see cref="WrapLineGap"/> between rows, the ⋯ following the last button
    /// (on a new row when it does not fit).
    /// </summary>
    void LayoutWrapped(SKFont font, float cellWidth)
    {
        var height = WrapLineHeight;
        var widths = new float[PrimaryItems.Count];
        for (var i = 0; i < PrimaryItems.Count; i++)
            widths[i] = PrimaryItems[i].Text.Length == 0
                ? height + 4f
                : TextLeft(PrimaryItems[i]) + font.MeasureText(PrimaryItems[i].Text) + 12f;

        // Rows pack against the cell, not Bounds.Right.
        _overflowed.Clear();
        // Wrapping never overflows primaries, so the ⋯ appears only when there are secondaries.
        var hasOverflow = SecondaryItems.Count > 0;
        var required = PrimaryItems.Count + (hasOverflow ? 1 : 0);
        if (Children.Count != required)
        {
            Children.Clear();
            for (var i = 0; i < PrimaryItems.Count; i++) Children.Add(new CommandButton(this, i));
            if (hasOverflow) Children.Add(new OverflowButton(this));
        }

        var left = Bounds.Left + 6f;
        var right = Bounds.Left + cellWidth - 6f;
        var top = Bounds.Top + 6f;
        var reach = left;
        var line = 0;
        var natural = 0f;
        var rects = new SKRect[PrimaryItems.Count];
        for (var i = 0; i < PrimaryItems.Count; i++)
        {
            // A button wider than the row still goes first on an empty row, because reach > left
            // fails there, so it is never pushed down forever.
            if (reach > left && reach + widths[i] > right)
            {
                line++; reach = left;
            }
            rects[i] = SKRect.Create(reach, top + line * (height + WrapLineGap), widths[i], height);
            reach += widths[i] + 4f;
            natural = Math.Max(natural, reach - Bounds.Left);
        }
        // The ⋯ follows the last button and moves to a new row on its own when it does not fit.
        if (hasOverflow && reach > left && reach + OverflowWidth > right) { line++; reach = left; }
        var overflowRect = SKRect.Create(reach, top + line * (height + WrapLineGap), OverflowWidth, height);
        if (hasOverflow) natural = Math.Max(natural, reach + OverflowWidth + 6f - Bounds.Left);

        Lines = line + 1;
        // Width is the widest row's need, never past the cell.
        var width = Math.Min(Math.Max(natural + 2f, 2f), cellWidth);
        // Height is 6 of inset above and below around the rows, e.g. 2 rows give 12 + 28 * 2 + 8 =
        // 76.
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, width, 12f + WrappedRowHeight(Lines)));
        for (var i = 0; i < PrimaryItems.Count; i++)
        {
            Children[i].IsVisible = true;
            Children[i].ArrangeExact(rects[i]);
            Children[i].Tooltip = PrimaryItems[i].Tooltip.Length == 0 ? null : PrimaryItems[i].Tooltip;
            Children[i].IsEnabled = PrimaryItems[i].IsEnabled;
        }
        if (hasOverflow) Children[^1].ArrangeExact(overflowRect);
        base.Layout();
    }

    /// <summary>
    /// Text starts 12 in, or 32 with a glyph, leaving room for the 16 icon drawn at 10.
    /// </summary>
    static float TextLeft(CommandBarItem item) => item.Glyph == IconGlyph.None ? 12f : 32f;

    #endregion

    #region Buttons

    sealed class CommandButton : UiElement
    {
        readonly CommandBar _owner;
        readonly int _index;

        public CommandButton(CommandBar owner, int index)
        {
            _owner = owner;
            _index = index;
        }

        protected internal override void OnClick()
        {
            // The index may outlive the list if primaries are removed before the next layout
            // rebuilds the children.
            if (_index >= _owner.PrimaryItems.Count) return;
            var item = _owner.PrimaryItems[_index];
            if (!item.IsEnabled) return;
            item.RaiseClicked();
            _owner.RaiseItemInvoked(item.Key);
        }

        float _hoverMix;

        // Hover eases rather than toggling outright.
        public override void Update(float deltaSeconds)
        {
            // Hover eases toward 1 or 0 over the theme's state-change time, and disabled buttons
            // never show hover.
            _hoverMix = Animation.Approach(_hoverMix, IsHovered && IsEffectivelyEnabled ? 1f : 0f, deltaSeconds, Theme.Current.Motion.StateChange);
            base.Update(deltaSeconds);
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            if (_index >= _owner.PrimaryItems.Count) return;
            var theme = Theme.Current;
            var enabled = IsEffectivelyEnabled;
            var item = _owner.PrimaryItems[_index];
            var resting = theme.Color.Surface;
            using (var paint = new SKPaint
            {
                Color = !enabled ? theme.Color.ControlDisabled
                    : IsPressed ? theme.Interaction.PressColor(resting, theme.Color.Text, theme.Color.SurfacePressed)
                    : Animation.Lerp(resting, theme.Interaction.HoverColor(resting, theme.Color.Text, theme.Color.SurfaceHover), _hoverMix),
                IsAntialias = true
            })
                canvas.DrawRoundRect(Bounds, 6f, 6f, paint);
            var ink = enabled ? theme.Color.Text : theme.Color.TextDisabled;
            // A custom glyph colour only applies while enabled; disabled glyphs take the disabled
            // text colour.
            var glyphColor = enabled ? item.GlyphColor ?? ink : ink;
            var iconOnly = item.Text.Length == 0;
            if (item.Glyph != IconGlyph.None)
            {
                var size = 16f;
                var iconRect = iconOnly
                    ? SKRect.Create(Bounds.MidX - size / 2f, Bounds.MidY - size / 2f, size, size)
                    : SKRect.Create(Bounds.Left + 10f, Bounds.MidY - size / 2f, size, size);
                IconRenderer.Draw(canvas, item.Glyph, iconRect, glyphColor, 1.5f);
            }
            if (iconOnly) return;
            using var font = theme.Typography.Font(13f);
            using var fontPaint = new SKPaint { Color = ink, IsAntialias = true };
            // Centres the text vertically: ascent is negative in SkiaSharp, so half of ascent plus
            // descent shifts the baseline down from the middle.
            var baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            canvas.DrawText(item.Text, Bounds.Left + TextLeft(item), baseline, SKTextAlign.Left, font, fontPaint);
        }
    }

    sealed class OverflowButton : UiElement
    {
        readonly CommandBar _owner;
        bool _isOpen;

        public OverflowButton(CommandBar owner) => _owner = owner;

        protected internal override void OnPointerDown(PointerEvent e)
        {
            // Ignored while its popup is open, so a second press cannot stack menus; the close
            // callback clears the flag.
            if (e.Button != PointerButton.Left || _isOpen || Scene == null) return;
            var items = _owner.OverflowMenu();
            // With nothing to list, no popup opens and the button does not show as pressed.
            if (items.Count == 0) return;
            _isOpen = true;
            Scene.OpenPopup(new MenuPopup(items, MenuPopup.MenuPlacement.Below, this, default, 12.5f), () => _isOpen = false, true);
        }

        float _hoverMix;

        public override void Update(float deltaSeconds)
        {
            _hoverMix = Animation.Approach(_hoverMix, IsHovered && IsEffectivelyEnabled ? 1f : 0f, deltaSeconds, Theme.Current.Motion.StateChange);
            base.Update(deltaSeconds);
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            var theme = Theme.Current;
            var resting = theme.Color.Surface;
            using (var paint = new SKPaint
            {
                Color = _isOpen ? theme.Interaction.PressColor(resting, theme.Color.Text, theme.Color.SurfacePressed)
                    : Animation.Lerp(resting, theme.Interaction.HoverColor(resting, theme.Color.Text, theme.Color.SurfaceHover), _hoverMix),
                IsAntialias = true
            })
                canvas.DrawRoundRect(Bounds, 6f, 6f, paint);
            var size = 18f;
            IconRenderer.Draw(canvas, IconGlyph.More, SKRect.Create(Bounds.MidX - size / 2f, Bounds.MidY - size / 2f, size, size), IsEffectivelyEnabled ? Theme.Current.Color.Text : Theme.Current.Color.TextDisabled, 1.8f);
        }
    }

    #endregion
}
