/*
 * Shows a strip of tab captions over the selected tab's content. Caption rectangles are measured
 * again from the headers on every draw and hit test, so their widths follow the header text.
 * Layout keeps only the selected tab's content in Children, swapping it when the selection
 * changes. The stored index is clamped on both read and write, so it stays in range as Tabs grows
 * or shrinks. Pointer input picks a caption by the point where the press happened, and the Left,
 * Right, Home and End keys move the selection.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>One tab of a <see cref="TabControl"/>: its header caption and the content it shows.</summary>
public sealed class TabItem
{
    [Description("The tab's caption in the strip.")]
    public string Header { get; set; } = "";

    [Description("What the tab shows under the strip; null shows nothing (a strip-only tab).")]
    public UiElement? Content { get; set; }
}

/// <summary>
/// A strip of tab captions over the selected tab's content. Clicking a caption (or Left/Right
/// while focused) selects its tab and raises <see cref="SelectionChanged"/>; only the selected
/// tab's content is laid out, drawn and hit.
/// </summary>
public class TabControl : UiElement
{
    private const float CaptionPadX = 14f;
    private const float StripPadX = 4f;
    private int _selectedIndex;
    /// <summary>
    /// This is the position of the last pointer-down. OnClick hit-tests it, so a click selects the
    /// caption under the press rather than under the release.
    /// </summary>
    private SKPoint _press;
    /// <summary>
    /// -1 means no caption is hovered.
    /// </summary>
    private int _hovered = -1;
    /// <summary>
    /// The content that is currently a child, compared by reference in Layout.
    /// </summary>
    private UiElement? _shown;

    public TabControl()
    {
        IsFocusable = true;
    }

    /// <summary>The tabs, left to right.</summary>
    [Description("The tabs, left to right.")]
    public List<TabItem> Tabs { get; } = [];

    /// <summary>Index of the selected tab. Setting a different one raises <see cref="SelectionChanged"/>.</summary>
    [Description("Index of the selected tab. Raises SelectionChanged when it changes.")]
    public int SelectedIndex
    {
        // Reads clamp the stored value, so if Tabs shrinks a stored 5 with 3 tabs reads as 2.
        get => Tabs.Count == 0 ? -1 : Math.Clamp(_selectedIndex, 0, Tabs.Count - 1);
        set
        {
            // With no tabs, a non-negative value is kept as it is so it can take effect once tabs
            // are added. The event receives the clamped getter value.
            int clamped = Tabs.Count == 0 ? Math.Max(0, value) : Math.Clamp(value, 0, Tabs.Count - 1);
            if (clamped == _selectedIndex) return;
            _selectedIndex = clamped;
            SelectionChanged?.Invoke(SelectedIndex);
        }
    }

    /// <summary>The selected tab, or null when there are none.</summary>
    public TabItem? SelectedTab => SelectedIndex >= 0 ? Tabs[SelectedIndex] : null;

    /// <summary>Raised with the newly selected index.</summary>
    public event Action<int>? SelectionChanged;

    [Description("Height of the caption strip.")]
    public float HeaderHeight { get; set; } = 32f;

    [Description("Caption text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    private SKRect StripRect => SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, Math.Min(HeaderHeight, Bounds.Height));

    /// <summary>The caption rectangles, left to right.</summary>
    private List<SKRect> CaptionRects()
    {
        // The caption rectangles are measured with the same semibold font and size as OnDraw, so
        // the hit areas match the drawn captions.
        using var font = Theme.Current.Typography.SemiBoldFont(FontSize);
        var strip = StripRect;
        var rects = new List<SKRect>(Tabs.Count);
        float x = strip.Left + StripPadX;
        foreach (var tab in Tabs)
        {
            // A header whose text is 60 wide gives a caption 88 wide. Captions can run past the
            // strip's right edge, and OnDraw clips them.
            float width = font.MeasureText(tab.Header) + CaptionPadX * 2;
            rects.Add(SKRect.Create(x, strip.Top, width, strip.Height));
            x += width;
        }
        return rects;
    }

    private int CaptionAt(SKPoint p)
    {
        // A point outside the strip returns -1 before any text is measured.
        if (!StripRect.Contains(p)) return -1;
        var rects = CaptionRects();
        for (int i = 0; i < rects.Count; i++)
            if (rects[i].Contains(p)) return i;
        return -1;
    }

    public override void Layout()
    {
        // Only the selected tab's content is a child, so the others are neither drawn nor hit.
        var content = SelectedTab?.Content;
        // The child list is changed only when the selected content differs by reference, so a tab
        // without content removes the old child and adds nothing.
        if (!ReferenceEquals(_shown, content))
        {
            if (_shown is not null) Children.Remove(_shown);
            if (content is not null) Children.Add(content);
            _shown = content;
        }
        // The content fills the area below the strip, and Math.Max keeps its height from going
        // negative.
        content?.ArrangeExact(new SKRect(Bounds.Left, StripRect.Bottom, Bounds.Right, Math.Max(StripRect.Bottom, Bounds.Bottom)));
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        var strip = StripRect;
        // A strip with no height draws nothing, including the border rule and the focus ring.
        if (strip.Height <= 0) return;
        using var font = theme.Typography.SemiBoldFont(FontSize);
        using var paint = new SKPaint { IsAntialias = true };
        var rects = CaptionRects();
        float baseline = strip.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        int selected = SelectedIndex;
        canvas.Save();
        // The clip cuts off captions that run past the strip.
        canvas.ClipRect(strip);
        for (int i = 0; i < rects.Count; i++)
        {
            var r = rects[i];
            // The hover fill is drawn only on an enabled caption that is not selected.
            if (i == _hovered && i != selected && enabled)
            {
                paint.Color = theme.Color.SurfaceHover;
                canvas.DrawRoundRect(SKRect.Inflate(r, 0f, -4f), 4f, 4f, paint);
            }
            paint.Color = !enabled ? theme.Color.TextDisabled : i == selected ? theme.Color.Text : theme.Color.TextMuted;
            canvas.DrawText(Tabs[i].Header, r.MidX, baseline, SKTextAlign.Center, font, paint);
            if (i == selected)
            {
                paint.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
                // The selection underline is 2.5 high at the strip's bottom, inset 8 from each
                // side of the caption.
                canvas.DrawRoundRect(SKRect.Create(r.Left + 8f, strip.Bottom - 2.5f, r.Width - 16f, 2.5f), 1.25f, 1.25f, paint);
            }
        }
        canvas.Restore();
        paint.Color = theme.Color.Border;
        canvas.DrawRect(SKRect.Create(strip.Left, strip.Bottom - 1f, strip.Width, 1f), paint);
        // The focus ring is drawn after Restore, so the strip clip does not apply to it. The index
        // check guards against there being no tabs.
        if (IsFocused && selected >= 0 && selected < rects.Count)
        {
            using var ring = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f, Color = theme.Color.Accent };
            canvas.DrawRoundRect(SKRect.Inflate(rects[selected], -1f, -4f), 4f, 4f, ring);
        }
    }

    protected internal override void OnPointerMove(PointerEvent e) => _hovered = CaptionAt(e.Position);

    protected internal override void OnPointerLeave() => _hovered = -1;

    protected internal override void OnPointerDown(PointerEvent e) => _press = e.Position;

    protected internal override void OnClick()
    {
        int index = CaptionAt(_press);
        if (index >= 0) SelectedIndex = index;
    }

    protected internal override bool OnKeyDown(KeyEvent e)
    {
        // With no tabs, the key is passed on unhandled.
        if (Tabs.Count == 0) return false;
        switch (e.Key)
        {
            case Key.Left:
                // The handled keys return true even when the selection is already at an end, so
                // the key is consumed.
                SelectedIndex = Math.Max(0, SelectedIndex - 1);
                return true;
            case Key.Right:
                SelectedIndex = Math.Min(Tabs.Count - 1, SelectedIndex + 1);
                return true;
            case Key.Home:
                SelectedIndex = 0;
                return true;
            case Key.End:
                SelectedIndex = Tabs.Count - 1;
                return true;
        }
        return false;
    }
}
