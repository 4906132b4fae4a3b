using Ixrito.Communications.Application.Messages;
using SkiaSharp;

namespace Ixrito.Communications.Shared;

/// <summary>
/// A status marker: a filled circle and a word at 12.5 in the text colour,
/// so the state is not carried by colour alone.
/// </summary>
public sealed class StatusDot : UiElement
{
    private const float DotRadius = 4f;
    private const float Gap = 8f;

    /// <summary>
    /// The default is a Queued marker, shown with the Waiting tone and the label "Queued".
    /// </summary>
    public StatusDot(MessageState state = MessageState.Queued) : this(ToneFor(state), LabelFor(state)) { }
    public string Label { get; set; } = "";
    public float FontSize { get; set; } = 12.5f;

    public StatusDot(StatusDotTone tone, string label) { Tone = tone; Label = label; }

    public StatusDotTone Tone { get; set; }

    /// <summary>A message state's colour.</summary>
    public static SKColor ColorFor(MessageState state, ThemeData theme) =>
        ColorFor(ToneFor(state), theme);

    /// <summary>A message state's tone: <c>Delivered</c> passes,
    /// <c>Queued</c> waits, <c>Bounced</c> (refused by them) keeps its own tone and
    /// anything else is a failure on our side.</summary>
    public static StatusDotTone ToneFor(MessageState state) => state switch
    {
        MessageState.Delivered => StatusDotTone.Pass,
        MessageState.Queued => StatusDotTone.Waiting,
        MessageState.Bounced => StatusDotTone.RefusedByThem,
        _ => StatusDotTone.FailedByUs,
    };

    /// <summary>
    /// The label is the enum member's name as written, so Bounced shows as "Bounced".
    /// </summary>
    public static string LabelFor(MessageState state) => state.ToString();

    /// <summary>The dot's colour in a tone, from the theme's status colours.</summary>
    public static SKColor ColorFor(StatusDotTone tone, ThemeData theme) => tone switch
    {
        StatusDotTone.Pass => theme.Color.StatusPassText,
        StatusDotTone.Waiting => theme.Color.StatusWarnText,
        StatusDotTone.RefusedByThem => theme.Color.StatusMismatch,
        _ => theme.Color.StatusFail,
    };

    protected override void OnDraw(SKCanvas canvas)
    {
        // Nothing is drawn with no area.
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
            return;
        var theme = Theme.Current;
        float mid = Bounds.MidY;
        using SKPaint dot = new() { Color = ColorFor(Tone, theme), IsAntialias = true };
        // The circle's left edge touches Bounds.Left, because its centre is one radius in.
        canvas.DrawCircle(Bounds.Left + DotRadius, mid, DotRadius, dot);
        using var font = theme.Typography.Font(FontSize);
        using SKPaint text = new() { Color = theme.Color.Text, IsAntialias = true };
        // The text starts at the diameter plus the gap, 16 in. Adding 0.35 of the font size puts
        // the baseline so the text looks centred on mid.
        canvas.DrawText(Label, Bounds.Left + DotRadius * 2 + Gap, mid + FontSize * 0.35f, SKTextAlign.Left, font, text);
    }
}
