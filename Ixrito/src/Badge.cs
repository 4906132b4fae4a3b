using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Small count or status chip, sets over whatever it's parented to (a nav tab,
/// an avatar, a toolbar button) or stands alone; hit-test transparent so it
/// never steals clicks from its host. Renders as a pill on Accent fill:
/// <see cref="Count"/> greater than zero shows the number (values above
/// 99 collapse to "99+"), zero or less with no <see cref="Text"/> shows a
/// bare dot, and a non-empty <see cref="Text"/> (e.g. "NEW") overrides both.
/// The pill grows to fit its content.
/// </summary>
public class Badge : UiElement
{
    private const float Height = 18f;
    private const float DotDiameter = 10f;

    [Description("Count shown in the pill; values above 99 render as 99+. Zero with no Text renders a plain dot.")]
    public int Count { get; set; }

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 11f;

    [Description("Explicit text (e.g. NEW); overrides Count.")]
    public string? Text { get; set; }

    [Description("Pill fill; null follows the theme (Accent).")]
    public SKColor? Background { get; set; }

    public Badge()
    {
        // Lets clicks pass through to the host the badge sits on.
        IsHitTestVisible = false;
    }

    /// <summary>
    /// A Text of "" is used as is and shows a dot. Count 150 shows "99+", and 0 or -3 shows a dot.
    /// </summary>
    private string Content => Text ?? (Count > 99 ? "99+" : Count > 0 ? Count.ToString() : "");

    /// <summary>
    /// Sizes the pill to its content, or to a dot when there's nothing to show.
    /// </summary>
    public override void Layout()
    {
        string content = Content;
        float width;
        float height;
        if (content.Length == 0)
        {
            width = height = DotDiameter;
        }
        else
        {
            using SKFont font = Theme.Current.Typography.Font(FontSize);
            // The 18 minimum keeps short content round. A glyph 6 wide gives max(18, 18) = 18, a
            // circle, while wider text gives a pill with 6 of padding on each side.
            width = System.Math.Max(Height, font.MeasureText(content) + 12f);
            height = Height;
        }
        // Keeps the current top-left and changes only the size.
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, width, height));
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        using var fill = new SKPaint
        {
            Color = Background ?? theme.Color.Accent,
            IsAntialias = true,
        };
        // A radius of half the height makes the ends semicircles. The 10x10 dot therefore draws as
        // a full circle.
        canvas.DrawRoundRect(Bounds, Bounds.Height / 2f, Bounds.Height / 2f, fill);
        string content = Content;
        if (content.Length == 0)
        {
            return;
        }
        using SKFont font = theme.Typography.Font(FontSize);
        using var paint = new SKPaint { Color = theme.Color.TextOnAccent, IsAntialias = true };
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        canvas.DrawText(content, Bounds.MidX, baseline, SKTextAlign.Center, font, paint);
    }
}
