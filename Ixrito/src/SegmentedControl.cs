using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>Several mutually exclusive options on one track, one of them selected — useful for enumerated settings.</summary>
public class SegmentedControl : UiElement
{
    /// <summary>
    /// Backing field for SelectedIndex; it is not re-clamped when Items shrinks, so it can sit past
    /// the end until the setter runs again.
    /// </summary>
    private int _selectedIndex;

    public SegmentedControl()
    {
        // Focusable so the arrow, Home and End keys reach OnKeyDown.
        IsFocusable = true;
    }

    /// <summary>The segment captions.</summary>
    [Description("The segment captions.")]
    public List<string> Items { get; } = new();

    /// <summary>Item labels drawn with a dashed outline — for a segment that reports a derived state rather than offering a choice.</summary>
    [Description("Item labels drawn with a dashed outline — for a segment that reports a derived state rather than offering a choice.")]
    public HashSet<string> DashedSegments { get; } = new();

    /// <summary>
    /// Matched by caption text, so every item with the same caption shares its disabled state.
    /// </summary>
    public HashSet<string> DisabledSegments { get; } = new();

    /// <summary>Text size in logical pixels.</summary>
    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13;

    /// <summary>
    /// False for an out-of-range index as well as for a disabled caption, so callers may probe past
    /// either end.
    /// </summary>
    public bool IsSegmentEnabled(int index) =>
        index >= 0 && index < Items.Count && !DisabledSegments.Contains(Items[index]);

    /// <summary>Track border width. The track owns the only border; the selected segment has none.</summary>
    [Description("Track border width. The track owns the only border; the selected segment has none.")]
    public const float TrackBorderWidth = 1f;

    /// <summary>Inset between the track border and the segment boxes.</summary>
    [Description("Inset between the track border and the segment boxes.")]
    public const float TrackPadding = 2f;

    /// <summary>Gap between adjacent segments.</summary>
    [Description("Gap between adjacent segments.")]
    public const float SegmentGap = 2f;

    /// <summary>Segment height, border-box: a dashed segment's border draws INSIDE this.</summary>
    [Description("Segment height, border-box: a dashed segment's border draws INSIDE this.")]
    public const float SegmentHeight = 22f;

    /// <summary>
    /// Track padding and border each side bring the segment height to this: 22 + 2×2 + 2×1 = 28.
    /// </summary>
    public const float ControlHeight = 28f;

    /// <summary>Horizontal padding each side of a caption when the segments are content-sized.</summary>
    [Description("Horizontal padding each side of a caption when the segments are content-sized.")]
    public const float SegmentPadding = 10f;

    /// <summary>The least room a caption needs each side to count as fitting its equal-width segment; past that the segments size to their captions.</summary>
    [Description("The least room a caption needs each side to count as fitting its equal-width segment; past that the segments size to their captions.")]
    public const float MinCaptionInset = 4f;

    /// <summary>Index of the selected segment. Raises <see cref="SelectionChanged"/>.</summary>
    [Description("Index of the selected segment. Raises SelectionChanged.")]
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Always lands in 0..Count-1, and on 0 when Items is empty, so the draw code can index
            // by it without checks.
            int clamped = Math.Clamp(value, 0, Math.Max(0, Items.Count - 1));
            // Setting the same or a clamped-equal value raises no event.
            if (clamped == _selectedIndex)
            {
                return;
            }
            _selectedIndex = clamped;
            SelectionChanged?.Invoke(clamped);
        }
    }

    /// <summary>Raised when the selection changes, with the new index.</summary>
    [Description("Raised when the selection changes, with the new index.")]
    public event Action<int>? SelectionChanged;

    /// <summary>
    /// Width that fits every caption at its content size: caption plus 10 each side (the 20), a 2
    /// gap between segments, and 6 for border and padding on both sides. Two 30-wide captions give
    /// 50 + 50 + 2 + 6 = 108.
    /// </summary>
    public float PreferredWidth
    {
        get
        {
            if (Items.Count == 0)
            {
                // With no items this is just the border plus padding on both sides.
                return 6;
            }
            ThemeData theme = Theme.Current;
            using SKFont font = theme.Typography.SemiBoldFont(FontSize);
            // Measured with the semibold font because the selected caption draws in it, and any
            // item may become selected.
            return Items.Sum(item => GlyphFallback.Measure(item, font) + 20) + 2 * (Items.Count - 1) + 6;
        }
    }

    /// <summary>
    /// True when the segments size to their captions instead of splitting the width equally: a caption would
    /// crowd its equal share of the width.
    /// </summary>
    public bool IsContentSized =>
        Items.Count > 0 && SegmentWidths().Item2;

    /// <summary>The rectangle of the segment at <paramref name="index"/> — the hit-test and layout source for hosts.</summary>
    public SKRect SegmentRect(int index)
    {
        // Throws on an index outside Items, so callers must check Count first.
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Items.Count);
        float borderWidth = TrackBorderWidth;
        float padding = TrackPadding;
        // The segment area sits inside the border and padding, 3 logical pixels in on every side.
        SKRect track = SKRect.Inflate(Bounds, -(borderWidth + padding), -(borderWidth + padding));
        float[] widths = SegmentWidths().Widths;
        float left = track.Left;
        for (int i = 0; i < index; i++)
        {
            left += widths[i] + SegmentGap;
        }
        // The height is the inset track height, so it tracks Bounds rather than SegmentHeight.
        return SKRect.Create(left, track.Top, widths[index], track.Height);
    }

    /// <summary>One width per segment, measured once, plus whether the segments size to their captions. When the
    /// widest caption leaves <see cref="MinCaptionInset"/> each side within an equal share of the inset width, every
    /// segment gets that share; otherwise each sizes to its caption plus <see cref="SegmentPadding"/> each side,
    /// scaled down when they would overflow the inset width.</summary>
    private (float[] Widths, bool ContentSized) SegmentWidths()
    {
        // Callers must ensure count > 0: the division below and Max() assume at least one item.
        int count = Items.Count;
        float borderWidth = TrackBorderWidth;
        float padding = TrackPadding;
        // For 3 items in a 200-wide control: 200 - 2 - 4 - 4 = 190, so each equal share is about
        // 63.3.
        float inner = Bounds.Width - borderWidth * 2 - padding * 2 - SegmentGap * (count - 1);
        float equal = inner / count;
        using SKFont font = Theme.Current.Typography.SemiBoldFont(FontSize);
        float[] text = new float[count];
        for (int i = 0; i < count; i++)
        {
            text[i] = GlyphFallback.Measure(Items[i], font);
        }
        // Measured at the semibold size so switching selection never changes the layout.
        if (text.Max() + MinCaptionInset * 2 <= equal)
        {
            return ([.. Enumerable.Repeat(equal, count)], ContentSized: false);
        }
        float[] caption = new float[count];
        for (int i = 0; i < count; i++)
        {
            caption[i] = text[i] + SegmentPadding * 2;
        }
        float wanted = caption.Sum();
        // Scales every caption by the same factor, so 120 + 80 wanted in 150 becomes 90 + 60. The
        // wanted > 0 check guards the division.
        if (wanted > inner && wanted > 0)
        {
            for (int i = 0; i < count; i++)
            {
                caption[i] *= inner / wanted;
            }
        }
        return (caption, ContentSized: true);
    }

    /// <summary>
    /// Only the press point is kept; OnClick runs without coordinates and hit-tests against it.
    /// </summary>
    protected internal override void OnPointerDown(PointerEvent e) => _lastPress = e.Position;
    private SKPoint _lastPress;

    protected internal override void OnClick()
    {
        if (Items.Count == 0)
        {
            return;
        }
        for (int i = 0; i < Items.Count; i++)
        {
            SKRect rect = SegmentRect(i);
            // Each segment also owns half the gap after it, so a press in a gap goes to the nearer
            // segment on its left side.
            if (_lastPress.X < rect.Right + SegmentGap / 2)
            {
                // A press on a disabled segment is swallowed and not passed on to a later segment.
                if (IsSegmentEnabled(i))
                {
                    SelectedIndex = i;
                }
                return;
            }
        }
        // Presses past the last segment, in the right padding and border, pick the last segment.
        if (IsSegmentEnabled(Items.Count - 1))
        {
            SelectedIndex = Items.Count - 1;
        }
    }

    /// <summary>The first enabled segment at or beyond <paramref name="from"/> stepping by <paramref name="step"/>, else unchanged.</summary>
    private int NextEnabled(int from, int step)
    {
        // Starts at from itself. A start outside 0..Count-1 skips the loop and keeps the current
        // selection.
        for (int i = from; i >= 0 && i < Items.Count; i += step)
        {
            if (IsSegmentEnabled(i))
            {
                return i;
            }
        }
        return _selectedIndex;
    }

    protected internal override bool OnKeyDown(KeyEvent e)
    {
        switch (e.Key)
        {
            case Key.Left:
                // Left from the first enabled segment, or past only disabled ones, leaves the
                // selection as it is; the key still counts as handled.
                SelectedIndex = NextEnabled(_selectedIndex - 1, -1);
                return true;
            case Key.Right:
                SelectedIndex = NextEnabled(_selectedIndex + 1, +1);
                return true;
            case Key.Home:
                SelectedIndex = NextEnabled(0, +1);
                return true;
            case Key.End:
                // End searches backwards from the last item, so it lands on the last enabled
                // segment.
                SelectedIndex = NextEnabled(Items.Count - 1, -1);
                return true;
            default:
                return false;
        }
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        if (Items.Count == 0)
        {
            return;
        }
        ThemeData theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        float radius = theme.CornerRadius.Medium;

        // An outer border with a selected inner fill.
        float borderWidth = TrackBorderWidth;
        float padding = TrackPadding;
        SKRect track = SKRect.Inflate(Bounds, -(borderWidth + padding), -(borderWidth + padding));
        // Content-sized or equally split — the same widths the hit test uses.
        float[] segmentWidths = SegmentWidths().Widths;
        float[] lefts = new float[Items.Count];
        // Lefts are worked out once below, stepping by width plus gap the same way SegmentRect
        // does.
        float SegmentLeft(int at) => lefts[at];

        float x = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            lefts[i] = track.Left + x;
            x += segmentWidths[i] + SegmentGap;
        }

        using SKPaint paint = new() { Color = theme.Color.ControlDisabled, IsAntialias = true };
        // The whole track is filled with ControlDisabled first, then the border is stroked over
        // it.
        canvas.DrawRoundRect(Bounds, radius, radius, paint);
        paint.Style = SKPaintStyle.Stroke;
        // A focused control gets a 2-pixel accent border instead of the usual 1-pixel one.
        paint.StrokeWidth = IsFocused ? 2f : 1f;
        paint.Color = !enabled ? theme.Color.BorderDisabled : (IsFocused ? theme.Color.Accent : theme.Color.Border);
        canvas.DrawRoundRect(Bounds, radius, radius, paint);
        paint.Style = SKPaintStyle.Fill;

        float innerRadius = theme.CornerRadius.Small;
        // Clamped here as well, since Items can shrink without the setter running.
        int selected = Math.Min(_selectedIndex, Items.Count - 1);
        SKRect selectedRect = SKRect.Create(SegmentLeft(selected), track.Top, segmentWidths[selected], track.Height);
        paint.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
        canvas.DrawRoundRect(selectedRect, innerRadius, innerRadius, paint);

        if (DashedSegments.Count > 0)
        {
            using SKPaint dashPaint = new()
            {
                Color = enabled ? theme.Color.Border : theme.Color.BorderDisabled,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 1,
                PathEffect = SKPathEffect.CreateDash([3f, 3f], 0),
            };
            for (int i = 0; i < Items.Count; i++)
            {
                if (DashedSegments.Contains(Items[i]))
                {
                    // The half-pixel inset keeps the 1-pixel dashed stroke fully inside the
                    // segment box.
                    SKRect segment = SKRect.Inflate(SKRect.Create(SegmentLeft(i), track.Top, segmentWidths[i], track.Height), -0.5f, -0.5f);
                    canvas.DrawRoundRect(segment, theme.CornerRadius.Small, theme.CornerRadius.Small, dashPaint);
                }
            }
        }

        using SKFont font = theme.Typography.Font(FontSize);
        using SKFont selectedFont = theme.Typography.SemiBoldFont(FontSize);
        for (int i = 0; i < Items.Count; i++)
        {
            using SKPaint text = new()
            {
                Color = !enabled
                    ? theme.Color.TextDisabled
                    : (i == selected ? theme.Color.TextOnAccent
                        : (DisabledSegments.Contains(Items[i]) ? theme.Color.TextDisabled : theme.Color.TextMuted)),
                IsAntialias = true,
            };
            SKFont caption = i == selected ? selectedFont : font;
            // Centring ascent plus descent puts the text's visual middle on the control's middle;
            // Ascent is negative.
            float baseline = Bounds.MidY - (caption.Metrics.Ascent + caption.Metrics.Descent) / 2;
            GlyphFallback.Draw(canvas, Items[i], SegmentLeft(i) + segmentWidths[i] / 2, baseline, SKTextAlign.Center, caption, text);
        }
    }
}
