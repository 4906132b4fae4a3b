using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// An application title bar drawn strip: a title and badges on the left, action buttons
/// right-aligned in declaration order with the first declared button leftmost.
/// Items are real <see cref="UiElement"/> children even though a strip
/// positions them itself, which keeps theming and layout introspection uniform.
/// </summary>
/// <remarks>
/// Unlike the auto-laid strips this element has no Children declaration: the badges and
/// buttons are chrome state, not structure, so the host fills them imperatively
/// (<c>ShowBadges</c>, <c>ShowActions</c>).
/// </remarks>
public class HeaderBar : Panel
{
    [Description("Title text at the left edge.")]
    public string Title { get; set; } = "";

    [Description("Title text size in logical pixels.")]
    public float FontSize { get; set; } = 17f;

    [Description("Gap between right-aligned items.")]
    public float Spacing { get; set; } = 12f;

    [Description("Inner horizontal padding at both edges.")]
    public float Padding { get; set; } = 16f;

    protected override SKColor ResolveBackground(ThemeData theme)
        => Background ?? theme.Color.Surface;

    public IReadOnlyList<string> Badges => _badges;
    private readonly List<string> _badges = [];
    private readonly List<Badge> _badgeChips = [];
    private readonly List<Button> _actionButtons = [];

    /// <summary>Replaces the badge row.</summary>
    public void ShowBadges(IEnumerable<string> badges)
    {
        ArgumentNullException.ThrowIfNull(badges);
        // Only the chips this method created are removed, which leaves action buttons and other
        // children in place.
        foreach (var old in _badgeChips) Children.Remove(old);
        _badgeChips.Clear();
        _badges.Clear();
        // Empty strings are dropped, so Badges may hold fewer entries than were passed in.
        foreach (var text in badges.Where(b => b.Length > 0))
        {
            _badges.Add(text);
            var chip = new Badge { Text = text, FontSize = 11f };
            _badgeChips.Add(chip);
            Children.Add(chip);
        }
    }

    /// <summary>Replaces the action row from (name, label, icon) triples.</summary>
    public void ShowActions(IEnumerable<(string Name, string Label, string Icon)> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);
        foreach (var old in _actionButtons) Children.Remove(old);
        _actionButtons.Clear();
        foreach (var (name, label, icon) in actions)
        {
            var button = new Button
            {
                Text = label,
                Variant = ButtonVariant.Subtle,
                FontSize = 12f,
                Glyph = Enum.TryParse<IconGlyph>(icon, ignoreCase: true, out var g) ? g : IconGlyph.None,
                Bounds = SKRect.Create(0, 0, label.Length == 0 ? 28 : 28 + label.Length * 7, 26),
            };
            // Each handler captures its own name, so the event reports which action was chosen.
            button.Clicked += () => HeaderAction?.Invoke(name);
            _actionButtons.Add(button);
            Children.Add(button);
        }
    }

    /// <summary>An action button was clicked; carries the action name.</summary>
    public event Action<string>? HeaderAction;

    public override void Layout()
    {
        // Title and badges on the left
        float x = Bounds.Left + Padding + TitleWidth() + (TitleWidth() > 0 ? Spacing : 0);
        foreach (var badge in _badgeChips)
        {
            // Zero width is passed in, and the chip's own Layout then settles its width, which the
            // next step reads back.
            badge.ArrangeExact(SKRect.Create(x, Bounds.MidY - 9, 0, 18));
            badge.Layout();
            x += badge.Bounds.Width + 6;
        }

        // Remaining children arrange right to left, first declared leftmost
        float right = Bounds.Right - Padding;
        // Walking backwards places the last declared button rightmost, which leaves the first
        // declared button leftmost.
        for (int i = Children.Count - 1; i >= 0; i--)
        {
            var child = Children[i];
            // Badge chips are already placed by the left-hand pass, so every other child (the
            // action buttons) is packed from the right edge.
            if (_badgeChips.Contains<UiElement>(child)) continue;
            float w = child.Bounds.Width;
            // A child with no height of its own fills the bar less 8 pixels above and below.
            float h = child.Bounds.Height > 0 ? child.Bounds.Height : Bounds.Height - 16;
            right -= w;
            child.ArrangeExact(SKRect.Create(right, Bounds.MidY - h / 2, w, h));
            right -= Spacing;
        }
        base.Layout();
    }

    private float TitleWidth()
    {
        if (Title.Length == 0) return 0;
        using var font = Theme.Current.Typography.Font(FontSize);
        return font.MeasureText(Title);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        base.OnDraw(canvas);
        var t = Theme.Current;

        // Hairline at the bottom edge
        using (var line = new SKPaint { Color = t.Color.Border, StrokeWidth = 1f })
            canvas.DrawLine(Bounds.Left, Bounds.Bottom, Bounds.Right, Bounds.Bottom, line);

        if (Title.Length == 0) return;
        using var font = t.Typography.Font(FontSize);
        using var paint = new SKPaint
        {
            Color = IsEffectivelyEnabled ? t.Color.Text : t.Color.TextDisabled,
            IsAntialias = true,
        };
        // Ascent is negative in Skia metrics, so this offset centres the glyph box vertically on
        // the bar.
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
        canvas.DrawText(Title, Bounds.Left + Padding, baseline, SKTextAlign.Left, font, paint);
    }
}
