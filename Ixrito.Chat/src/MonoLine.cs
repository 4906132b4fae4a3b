using Ixrito;
using SkiaSharp;

namespace Ixrito.Chat;

/// <summary>
/// A single line of small monospace text — the chat composer's token budget readout. Its colour can be set per instance, so a
/// readout can be tinted without creating a theme variant for every state.
/// </summary>
internal sealed class MonoLine : UiElement
{
    /// <summary>The text to draw.</summary>
    public string Text { get; set; } = "";

    /// <summary>The monospace size, in dp. Defaults to 11 dp, small enough that the readout stays out of the way.</summary>
    public float FontSize { get; set; } = 11f;

    /// <summary>The text colour; <see langword="null"/> uses the theme's text colour.</summary>
    public SKColor? Color { get; set; }

    protected override void OnDraw(SKCanvas canvas)
    {
        // Nothing is drawn and no font or paint is created when there is no text.
        if (string.IsNullOrEmpty(Text)) return;
        var theme = Theme.Current;
        using var font = theme.Typography.MonoFont(FontSize);
        using var paint = new SKPaint { Color = Color ?? theme.Color.Text, IsAntialias = true };
        var metrics = font.Metrics;
        // Ascent is negative and descent positive, so with ascent -9 and descent 3 the baseline
        // sits at MidY + 3, centring the glyph box on MidY.
        float baseline = Bounds.MidY - (metrics.Ascent + metrics.Descent) / 2f;
        canvas.DrawText(Text, Bounds.Left, baseline, SKTextAlign.Left, font, paint);
    }
}
