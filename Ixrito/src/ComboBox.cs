using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A select-one dropdown. Single-selection only; a multi-select list is a separate
/// control because the row needs check boxes and the model is a set, not an index.
/// </summary>
/// <remarks>
/// The item list lives in a <see cref="UiScene.OpenPopup"/> layer, so the popup
/// hit-tests, clips, and routes input through the same pipeline as the root tree,
/// without extending the tab order.
/// Escape and the pointer both dismiss it, so selecting an item is the only non-light-dismiss
/// close.
/// </remarks>
public class ComboBox : UiElement
{
    int _selectedIndex = -1;
    bool _isOpen;

    /// <summary>The selectable item texts.</summary>
    public List<string> Items { get; } = [];

    /// <summary>Index of the selected item, or <c>-1</c> for none. Raises <see cref="SelectionChanged"/>.</summary>
    public virtual int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Clamping maps anything below -1 to "no selection" and anything past the end to the
            // last item. With an empty list the range is [-1, -1], so every value becomes -1.
            // Assigning the current index raises no event.
            value = Math.Clamp(value, -1, Items.Count - 1);
            if (value == _selectedIndex)
                return;
            _selectedIndex = value;
            // The event carries the clamped index, not the value the caller assigned, so a request
            // for 99 on a three-item list reports 2.
            SelectionChanged?.Invoke(value);
        }
    }

    /// <summary>Text shown while nothing is selected.</summary>
    public string Placeholder { get; set; } = "Select...";

    /// <summary>Text of the selected item, or <c>null</c> when nothing is selected.</summary>
    protected virtual string? ShownText => SelectedItem;

    /// <summary>The text the closed box draws: the shown value, or the placeholder.</summary>
    public string DisplayedText => ShownText ?? Placeholder;

    /// <summary>Text size in logical pixels.</summary>
    public float FontSize { get; set; } = 13f;

    /// <summary>Corner radius; <c>null</c> follows the theme (<c>CornerRadius.Medium</c>).</summary>
    public float? CornerRadius { get; set; }

    /// <summary>True while the dropdown popup is open.</summary>
    public bool IsOpen => _isOpen;

    /// <summary>Height of each row in the dropdown.</summary>
    public float RowHeight { get; set; } = 28f;

    /// <summary>Dropdown height cap; more items scroll.</summary>
    public float MaxDropdownHeight { get; set; } = 240f;

    /// <summary>Text of the selected item, or <c>null</c> when nothing is selected.</summary>
    public string? SelectedItem =>
        _selectedIndex >= 0 && _selectedIndex < Items.Count ? Items[_selectedIndex] : null;

    /// <summary>Raised when the selection changes, with the new index.</summary>
    public event Action<int>? SelectionChanged;

    /// <summary>Draws the border in the failure colour — a required selection that is missing or names something that no longer exists.</summary>
    public bool IsError { get; set; }

    /// <summary>Shows an Add action in the dropdown's ribbon. Raises <see cref="AddRequested"/> and closes the popup.</summary>
    public bool ShowAdd { get; set; }

    /// <summary>Shows a Refresh action in the dropdown's ribbon. Raises <see cref="RefreshRequested"/> and leaves the popup open.</summary>
    public bool ShowRefresh { get; set; }

    /// <summary>True while either ribbon action is shown. The dropdown then opens even with no items.</summary>
    public bool HasRibbon => ShowAdd || ShowRefresh;

    /// <summary>Label on the ribbon's Add action.</summary>
    public string AddText { get; set; } = "Add";

    /// <summary>Label on the ribbon's Refresh action.</summary>
    public string RefreshText { get; set; } = "Refresh";

    /// <summary>
    /// Raised when the ribbon's Add is clicked. The popup is already closed, so a handler
    /// may open a dialog.
    /// </summary>
    public event Action? AddRequested;

    /// <summary>
    /// Raised when the ribbon's Refresh is clicked. Mutate <see cref="Items"/> in the
    /// handler; the open list rebuilds from it.
    /// </summary>
    public event Action? RefreshRequested;

    /// <summary>
    /// Take the standard control height, leaving width to the container. Off by
    /// default: a zero-size <see cref="UiElement.Bounds"/> is the hide idiom.
    /// </summary>
    public bool AutoSize { get; set; }

    /// <inheritdoc />
    public override void Layout()
    {
        // A parked element keeps its zero-size bounds. Resizing it here would undo the hide idiom
        // that the AutoSize remarks describe.
        if (AutoSize && !IsParked)
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, 28f));
        base.Layout();
    }

    /// <summary>Shows the dropdown programmatically, exactly as a click would.</summary>
    public void OpenDropDown() => OnClick();

    /// <summary>Raised when the dropdown closes — a pick, Escape, or a click outside it.</summary>
    public event Action? DropDownClosed;

    /// <summary>
    /// The popup still opens with nothing to pick when a ribbon action is shown — Add is
    /// the useful thing to reach for in that case.
    /// </summary>
    protected internal override void OnClick()
    {
        // A second click while open does nothing, so only one popup per box can exist. With no
        // scene there is nowhere to host the list, and an empty list with no ribbon has nothing to
        // show.
        if (_isOpen || Scene is null || (Items.Count == 0 && !HasRibbon))
            return;

        // The flag is set before the popup opens. The close callback clears it and raises
        // DropDownClosed on every close path, including a pick, Escape or a light dismiss.
        _isOpen = true;
        Scene.OpenPopup(new DropdownPopup(this), () =>
        {
            _isOpen = false;
            DropDownClosed?.Invoke();
        }, true);
    }

    /// <inheritdoc />
    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        float corner = CornerRadius ?? theme.CornerRadius.Medium;

        using var fill = new SKPaint
        {
            Color = !enabled ? theme.Color.ControlDisabled
                : IsHovered && !_isOpen ? theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover)
                : theme.Color.Surface,
            IsAntialias = true,
        };
        canvas.DrawRoundRect(Bounds, corner, corner, fill);

        fill.Style = SKPaintStyle.Stroke;
        fill.StrokeWidth = 1.5f;
        // The order of checks sets priority. Disabled wins over open, open wins over the error
        // state, and the error state wins over hover, so an open box never shows the red border.
        fill.Color = !enabled ? theme.Color.BorderDisabled
            : _isOpen ? theme.Color.Accent
            : IsError ? theme.Color.StatusFail
            : IsHovered ? theme.Color.AccentHover
            : theme.Color.Border;
        canvas.DrawRoundRect(Bounds, corner, corner, fill);

        using var font = theme.Typography.Font(FontSize);
        using var text = new SKPaint
        {
            // Placeholder text stays muted even on the disabled box, so "nothing selected"
            // and "can not be selected" still read differently.
            Color = !enabled ? theme.Color.TextDisabled
                : ShownText is null ? theme.Color.TextMuted : theme.Color.Text,
            IsAntialias = true,
        };
        // This centres the glyph box vertically. Ascent is negative and descent positive in Skia
        // metrics, so for ascent -12 and descent 3 the baseline sits 4.5 px below MidY.
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        // Clip before the chevron's reserved space. An unclipped long value crosses
        // underneath it and fails the live/render no-overlap contract.
        canvas.Save();
        // The clip spans from the 10 px text inset to 26 px before the right edge. The chevron is
        // centred 16 px from the right and is 8 px wide, so it always falls inside the excluded
        // strip.
        canvas.ClipRect(new SKRect(Bounds.Left + 10f, Bounds.Top, Bounds.Right - 26f, Bounds.Bottom));
        canvas.DrawText(ShownText ?? Placeholder, Bounds.Left + 10f, baseline, font, text);
        canvas.Restore();

        float cx = Bounds.Right - 16f, cy = Bounds.MidY;
        fill.Style = SKPaintStyle.Stroke;
        fill.StrokeWidth = 1.5f;
        fill.StrokeCap = SKStrokeCap.Round;
        fill.Color = enabled ? theme.Color.TextMuted : theme.Color.TextDisabled;
        // A negative offset flips the V so the chevron points upward while the list is open.
        float d = _isOpen ? -2.5f : 2.5f;  // points toward the open direction
        canvas.DrawLine(cx - 4f, cy - d, cx, cy + d, fill);
        canvas.DrawLine(cx, cy + d, cx + 4f, cy - d, fill);
    }

    /// <summary>
    /// The popup surface. A custom <see cref="IPopupItems"/> element is used instead of
    /// <see cref="Menu"/> so selection is an integer and rows can be clipped to the field's
    /// width, which <see cref="MenuItem"/> does not take.
    /// </summary>
    private sealed class DropdownPopup : Panel, IPopupItems
    {
        readonly ComboBox _owner;
        readonly ScrollView _scroller;
        readonly StackPanel _list;
        readonly StackPanel? _ribbon;

        internal const float RibbonPad = 4f;
        internal const float RibbonButtonHeight = 26f;
        internal const float RibbonHeight = RibbonButtonHeight + 2 * RibbonPad;

        /// <summary>
        /// The labels come live from the owner's list, so they reflect any change a Refresh handler
        /// makes without a rebuild.
        /// </summary>
        IReadOnlyList<string> IPopupItems.ItemLabels => _owner.Items;

        // Flatten, since the rows sit nested inside the scroller and list rather than
        // being direct children of the popup.
        IReadOnlyList<UiElement> IPopupItems.ItemRows
        {
            get
            {
                // Each access returns a fresh list, so a caller can hold it even while BuildRows
                // later replaces the rows.
                var rows = new List<UiElement>();
                rows.AddRange(Rows(this));
                return rows;
            }
        }

        /// <summary>
        /// This walk is depth-first in child order. Rows inside the list come out in item index
        /// order, and descent stops at each ItemRow.
        /// </summary>
        private static IEnumerable<UiElement> Rows(UiElement node)
        {
            foreach (UiElement child in node.Children)
                if (child is ItemRow)
                    yield return child;
                else
                    foreach (UiElement row in Rows(child))
                        yield return row;
        }

        public DropdownPopup(ComboBox owner)
        {
            _owner = owner;
            _list = new StackPanel
            {
                AutoSize = true,
                StretchCross = true,
                Padding = 4f,
                Spacing = 0f,
            };
            // The rows must exist before the scroller takes the list as its content.
            BuildRows();

            _scroller = new ScrollView
            {
                Content = _list,
                CornerRadius = 8f,
            };

            if (owner.HasRibbon)
            {
                _ribbon = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6f,
                    Padding = RibbonPad,
                };
                if (owner.ShowAdd)
                {
                    Button add = RibbonButton(owner.AddText, IconGlyph.Plus);
                    add.Clicked += () =>
                    {
                        // The popup closes before the event is raised, so a handler that opens a
                        // dialog does not stack it over the list.
                        owner.Scene?.ClosePopup(this);
                        owner.AddRequested?.Invoke();
                    };
                    _ribbon.Children.Add(add);
                }
                if (owner.ShowRefresh)
                {
                    Button refresh = RibbonButton(owner.RefreshText, IconGlyph.Replay);
                    refresh.Clicked += () =>
                    {
                        owner.RefreshRequested?.Invoke();
                        // The rows are rebuilt after the handler runs, so items the handler added
                        // or removed appear while the popup stays open.
                        BuildRows();
                    };
                    _ribbon.Children.Add(refresh);
                }
                Children.Add(_ribbon);
            }
            Children.Add(_scroller);
        }

        // MenuItem is built for menu-size buttons, so the ribbon's small icon-and-text
        // commands stay local to this popup.
        private static Button RibbonButton(string text, IconGlyph glyph) => new Button
        {
            Variant = ButtonVariant.Subtle,
            Text = text,
            Glyph = glyph,
            FontSize = 11.5f,
            GlyphSize = 14f,
            GlyphGap = 5f,
            ContentAlignment = Alignment.Start,
            ContentPadding = 10f,
            CornerRadius = 4f,
        };

        private void BuildRows()
        {
            // Old rows are discarded rather than updated. Each row holds a fixed index, which
            // would go stale or out of range after the list shrinks.
            _list.Children.Clear();
            for (int i = 0; i < _owner.Items.Count; i++)
                _list.Children.Add(new ItemRow(_owner, this, i)
                {
                    Bounds = SKRect.Create(0f, 0f, 0f, _owner.RowHeight)
                });
        }

        public override void Layout()
        {
            ThemeData theme = Theme.Current;
            CornerRadius = theme.CornerRadius.Medium;

            float ribbonHeight = _ribbon is null ? 0f : RibbonHeight;
            // The height is rows plus list padding on both sides, capped at MaxDropdownHeight. For
            // example, 5 rows at 28 give 140 + 8 = 148. With no items the height is zero, not just
            // the padding.
            float listHeight = Math.Min(
                _owner.Items.Count * _owner.RowHeight + (_owner.Items.Count > 0 ? RibbonPad * 2 : 0f),
                _owner.MaxDropdownHeight);
            float height = ribbonHeight + listHeight;

            // The 4 px gap below the field mirrors the gap used when the list flips above it.
            float top = _owner.Bounds.Bottom + 4f;
            // Flip above the field when there is not room below it. At test viewports the
            // root can be the only thing below, so fall back to its bottom.
            float floor = Scene?.Root?.Bounds.Bottom ?? float.MaxValue;
            // Flipping does not check the space above the field, so a tall list can still run off
            // the top.
            if (top + height > floor - 4f)
                top = _owner.Bounds.Top - 4f - height;

            Place(SKRect.Create(_owner.Bounds.Left, top, _owner.Bounds.Width, height));
            if (_ribbon is not null)
            {
                foreach (UiElement child in _ribbon.Children)
                {
                    if (child is not Button button)
                        continue;
                    // Sized here, not by the host — the popup tree is laid out by this
                    // popup, so the host's re-arrange does not reach these buttons.
                    button.TextColor = theme.Color.TextMuted;
                    // Each button takes its measured text width at a fixed height. The horizontal
                    // stack then places the buttons side by side.
                    button.Bounds = SKRect.Create(0f, 0f, button.MeasuredWidth, RibbonButtonHeight);
                }
                _ribbon.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, ribbonHeight));
            }
            // The scroller starts below the ribbon band. Its height is capped, so items past
            // MaxDropdownHeight scroll.
            _scroller.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top + ribbonHeight, Bounds.Width, listHeight));
            base.Layout();
        }

        protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

        protected override void OnDraw(SKCanvas canvas)
        {
            // The shadow is drawn before the base pass so the background covers its inner part.
            Elevation.DrawShadow(canvas, Bounds, CornerRadius, Theme.Current.Shadow.Flyout);
            base.OnDraw(canvas);
            using var outline = new SKPaint
            {
                Style = SKPaintStyle.Stroke, StrokeWidth = 1f,
                Color = Theme.Current.Color.Border, IsAntialias = true,
            };
            canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, outline);

            // Hairline under the ribbon, only when there are items to separate it from.
            if (_ribbon is not null && _owner.Items.Count > 0)
            {
                // This line follows the ribbon band's fixed height, which matches the offset given
                // to the scroller in Layout.
                float y = Bounds.Top + RibbonHeight;
                canvas.DrawLine(Bounds.Left + 1f, y, Bounds.Right - 1f, y, outline);
            }
        }
    }

    private sealed class ItemRow : UiElement
    {
        readonly ComboBox _owner;
        readonly DropdownPopup _popup;
        readonly int _index;

        public ItemRow(ComboBox owner, DropdownPopup popup, int index)
        {
            _owner = owner;
            _popup = popup;
            _index = index;
        }

        protected internal override void OnClick()
        {
            _owner.SelectedIndex = _index;
            // The selection is assigned first, so SelectionChanged fires before DropDownClosed.
            _owner.Scene?.ClosePopup(_popup);
        }

        protected override void OnDraw(SKCanvas canvas)
        {
            ThemeData theme = Theme.Current;
            if (IsHovered)
            {
                using var hover = new SKPaint
                {
                    Color = theme.Interaction.HoverColor(
                        theme.Color.Surface,
                        theme.Color.Text,
                        theme.Color.SurfaceHover),
                    IsAntialias = true,
                };
                canvas.DrawRoundRect(Bounds, 5f, 5f, hover);
            }

            bool selected = _owner.SelectedIndex == _index;
            using var font = theme.Typography.Font(_owner.FontSize);
            using var paint = new SKPaint
            {
                Color = selected ? theme.Color.Accent : theme.Color.Text, IsAntialias = true,
            };
            float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
            // The row reads its text through the index at draw time. This relies on BuildRows
            // rebuilding the rows whenever the items change while the popup is open.
            canvas.DrawText(_owner.Items[_index], Bounds.Left + 10f, baseline, font, paint);
        }
    }
}
