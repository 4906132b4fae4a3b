using Ixrito.Markup;
using Ixrito.Monitor.Application;

namespace Ixrito.Monitor.Shared;

/// <summary>
/// A level dot with its word beside it: radius 4, hue by level. Draws the word in the
/// themed typography with the text color; draws nothing when unmeasured.
/// </summary>
public sealed class LevelDot : UiElement
{
    public LevelDot(FaultLevel level = FaultLevel.Mismatch) { Level = level; }

    public FaultLevel Level { get; set; }

    /// <summary>The word beside the dot; empty draws the dot alone.</summary>
    public string Label { get; set; } = "";

    public float FontSize { get; set; } = 12.5f;

    /// <summary>The hue for a level.</summary>
    public static SkiaSharp.SKColor ColorFor(FaultLevel level, ThemeData theme) => level switch
    {
        FaultLevel.Mismatch => theme.Color.StatusMismatch,
        FaultLevel.Fail => theme.Color.StatusFail,
        _ => theme.Color.StatusWarnText,
    };

    protected override void OnDraw(SkiaSharp.SKCanvas canvas)
    {
        // An unmeasured dot would draw at the origin, so nothing is drawn until both sides are
        // positive.
        if (Bounds.Width <= 0f || Bounds.Height <= 0f) return;
        var theme = Ixrito.Theme.Current;
        var midY = Bounds.MidY;
        using var dot = new SkiaSharp.SKPaint { Color = ColorFor(Level, theme), IsAntialias = true };
        // The dot's left edge sits on the bounds' left edge: its centre is one radius in, 4 from
        // the left.
        canvas.DrawCircle(Bounds.Left + MonitorMetrics.DotRadius, midY, MonitorMetrics.DotRadius, dot);
        if (Label.Length == 0) return;
        using var font = theme.Typography.Font(FontSize);
        using var ink = new SkiaSharp.SKPaint { Color = theme.Color.Text, IsAntialias = true };
        // The word starts past the dot's 8 width plus an 8 gap, 16 from the left; 0.35 of the font
        // size below the middle roughly centres the glyphs on the dot.
        canvas.DrawText(Label, Bounds.Left + MonitorMetrics.DotRadius * 2f + 8f, midY + FontSize * 0.35f,
            SkiaSharp.SKTextAlign.Left, font, ink);
    }
}
