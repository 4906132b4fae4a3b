using System.ComponentModel;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// A record's status as a pill: the <see cref="Current"/> option's label in its tone. When the
/// record offers moves (<see cref="Transitions"/>), the pill carries a chevron and a click opens
/// them as a menu; picking one raises <see cref="TransitionRequested"/> — the badge itself moves
/// nothing, the host does.
/// </summary>
[Description("A record's status pill; offers the record's transitions as a menu and raises the one picked.")]
public class StatusBadge : UiElement
{
    private const float PillHeight = 22f;
    private const float Inset = 9f;
    private const float DotSize = 7f;
    private const float ChevronWidth = 12f;

    /// <summary>The state shown; null shows <see cref="Placeholder"/>.</summary>
    [Description("The state shown; null shows the placeholder.")]
    public StatusOption? Current { get; set; }

    /// <summary>The moves offered from the current state, in menu order.</summary>
    [Description("The moves offered from the current state, in menu order.")]
    public List<StatusOption> Transitions { get; } = [];

    /// <summary>What the pill reads while no state is known.</summary>
    [Description("What the pill reads while no state is known.")]
    public string Placeholder { get; set; } = "—";

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 12f;

    /// <summary>Raised with the transition picked from the menu.</summary>
    public event Action<StatusOption>? TransitionRequested;

    private string Caption => Current?.Label is { Length: > 0 } label ? label : Placeholder;

    private bool Offers => Transitions.Count > 0 && IsEnabled;

    /// <summary>The pill's colour for a tone; tones without a colour of their own read muted.</summary>
    public static SKColor ToneColor(StatusTone tone)
    {
        var colors = Theme.Current.Color;
        return tone switch
        {
            StatusTone.Pass => colors.StatusPass,
            StatusTone.Fail => colors.StatusFail,
            StatusTone.Warn => colors.StatusWarnText,
            StatusTone.New => colors.StatusNew,
            _ => colors.TextMuted,
        };
    }

    /// <summary>Sizes the pill to its caption, its tone dot and — when moves are offered — the chevron.</summary>
    public override void Layout()
    {
        using var font = Theme.Current.Typography.Font(FontSize);
        var width = Inset + DotSize + 6f + GlyphFallback.Measure(Caption, font) + (Offers ? 4f + ChevronWidth : 0f) + Inset;
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, width, PillHeight));
        base.Layout();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        var tone = Current is { } current ? ToneColor(current.Tone) : theme.Color.TextMuted;
        var pill = SKRect.Create(Bounds.Left, Bounds.MidY - PillHeight / 2f, Bounds.Width, PillHeight);
        using (var fill = new SKPaint { Color = tone.WithAlpha(IsHovered && Offers ? (byte)0x40 : (byte)0x26), IsAntialias = true })
            canvas.DrawRoundRect(pill, PillHeight / 2f, PillHeight / 2f, fill);
        using (var border = new SKPaint { Color = tone.WithAlpha(0x80), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f })
            canvas.DrawRoundRect(SKRect.Inflate(pill, -0.5f, -0.5f), PillHeight / 2f, PillHeight / 2f, border);

        var x = pill.Left + Inset;
        using (var dot = new SKPaint { Color = tone, IsAntialias = true })
            canvas.DrawCircle(x + DotSize / 2f, pill.MidY, DotSize / 2f, dot);
        x += DotSize + 6f;

        using var font = theme.Typography.Font(FontSize);
        using var text = new SKPaint { Color = IsEnabled ? theme.Color.Text : theme.Color.TextDisabled, IsAntialias = true };
        var baseline = pill.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2f;
        GlyphFallback.Draw(canvas, Caption, x, baseline, SKTextAlign.Left, font, text);

        if (!Offers) return;
        var chevron = SKRect.Create(pill.Right - Inset - ChevronWidth, pill.MidY - ChevronWidth / 2f, ChevronWidth, ChevronWidth);
        IconRenderer.Draw(canvas, IconGlyph.ChevronDown, chevron, theme.Color.TextMuted);
    }

    /// <summary>A click opens the transitions under the pill; with none there is nothing to open.</summary>
    protected override void OnClick()
    {
        if (!Offers || Scene is not { } scene) return;
        var items = new List<MenuItem>();
        foreach (var option in Transitions)
        {
            var item = new MenuItem { Name = option.Key, Text = option.MenuLabel ?? option.Label };
            var picked = option;
            item.Clicked += () => TransitionRequested?.Invoke(picked);
            items.Add(item);
        }
        scene.OpenContextMenu(items, new SKPoint(Bounds.Left, Bounds.Bottom + 2f));
    }
}
