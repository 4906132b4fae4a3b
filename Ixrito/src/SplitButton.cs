using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A standard two-zone button: a primary text zone that fires one action and a right-aligned
/// chevron zone that opens a menu of secondary actions. The chevron zone reserves its own width and
/// its own press behaviour — pressing it never reaches the primary action. The chevron zone holds
/// the pressed colour while the menu is open. Drawn accent-filled like a primary <see cref="Button"/>.
/// </summary>
public class SplitButton : UiElement
{
    private const float ChevronZoneWidth = 30f;

    [Description("Text of the primary action.")]
    public string Text { get; set; } = "";
    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;
    [Description("Secondary actions shown when the chevron zone is pressed.")]
    public List<MenuItem> Items { get; } = new();
    [Description("Raised when the primary (text) zone is clicked.")]
    public event Action? Clicked;

    private float _hoverMix, _pressMix;
    private bool _isOpen;
    private bool _pressOnChevron;
    private float ChevronZoneLeft => Bounds.Right - ChevronZoneWidth;

    public override void Update(float deltaSeconds)
    {
        float speed = Theme.Current.Motion.StateChange;
        _hoverMix = Animation.Approach(_hoverMix, IsHovered && IsEffectivelyEnabled ? 1 : 0, deltaSeconds, speed);
        // Only a press on the text zone animates the pressed colour. The chevron zone shows its
        // pressed state through _isOpen.
        _pressMix = Animation.Approach(_pressMix, IsPressed && !_pressOnChevron ? 1 : 0, deltaSeconds, speed);
        base.Update(deltaSeconds);
    }

    protected internal override void OnPointerDown(PointerEvent e)
    {
        // Recorded on every press, whatever the button, so the OnClick that follows this press can
        // tell which zone was hit.
        _pressOnChevron = e.Position.X >= ChevronZoneLeft;
        // The menu opens only for a left press on the chevron zone. A second press while it is
        // open, an element not yet in a scene, or an empty item list does nothing.
        if (!_pressOnChevron || e.Button != PointerButton.Left || _isOpen || Scene == null || Items.Count == 0)
            return;
        _isOpen = true;
        Scene.OpenPopup(new MenuPopup(Items, MenuPopup.MenuPlacement.Below, this, default, FontSize),
            onClosed: () => _isOpen = false, true);
    }

    /// <summary>
    /// A click that began on the chevron zone never raises Clicked, even though OnPointerDown let
    /// it through.
    /// </summary>
    protected internal override void OnClick()
    {
        if (!_pressOnChevron)
            Clicked?.Invoke();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var t = Theme.Current;
        bool active = IsEffectivelyEnabled;
        // The radius is capped at half the height, so a short button draws as a pill and never as
        // an invalid shape.
        float radius = MathF.Min(t.CornerRadius.Button, Bounds.Height / 2f);
        var onAccent = t.Color.TextOnAccent;

        SKColor body;
        if (active)
        {
            var accent = t.Color.Accent;
            var hover = t.Interaction.HoverColor(accent, onAccent, t.Color.AccentHover);
            var press = t.Interaction.PressColor(accent, onAccent, t.Color.AccentPressed);
            body = Animation.Lerp(Animation.Lerp(accent, hover, _hoverMix), press, _pressMix);
        }
        else
        {
            body = t.Color.AccentDisabled;
        }

        using var bodyPaint = new SKPaint { Color = body, IsAntialias = true };
        canvas.DrawRoundRect(Bounds, radius, radius, bodyPaint);

        // While the menu is open the chevron zone holds the accent-pressed colour so the marker stays
        // put after the pointer has moved into the menu.
        if (_isOpen)
        {
            canvas.Save();
            // Clipping to the chevron zone before repainting the whole rounded rect keeps the
            // right-hand corners rounded, while the text zone stays the body colour.
            canvas.ClipRect(new SKRect(ChevronZoneLeft, Bounds.Top, Bounds.Right, Bounds.Bottom));
            bodyPaint.Color = t.Color.AccentPressed;
            canvas.DrawRoundRect(Bounds, radius, radius, bodyPaint);
            canvas.Restore();
        }

        var dividerColor = (active ? onAccent : t.Color.TextDisabled).WithAlpha(80);
        using var dividerPaint = new SKPaint { Color = dividerColor, StrokeWidth = 1f };
        canvas.DrawLine(ChevronZoneLeft, Bounds.Top + 7f, ChevronZoneLeft, Bounds.Bottom - 7f, dividerPaint);

        var textColor = active ? onAccent : t.Color.TextDisabled;
        using var font = t.Typography.Font(FontSize);
        using var paint = new SKPaint { Color = textColor, IsAntialias = true };

        var metrics = font.Metrics;
        // The text is centred in the text zone only. For a 130-wide button the centre is 50 from
        // the left edge, because the zone is 100 wide.
        float centreX = Bounds.Left + (ChevronZoneLeft - Bounds.Left) / 2f;
        // Ascent is negative in Skia metrics, so subtracting half of (ascent + descent) moves the
        // baseline down until the glyphs sit centred on MidY.
        float baseline = Bounds.MidY - (metrics.Ascent + metrics.Descent) / 2f;
        canvas.DrawText(Text, centreX, baseline, SKTextAlign.Center, font, paint);

        // Collapsed = drops down (v); expanded = folded open (^).
        IconRenderer.Draw(canvas, _isOpen ? IconGlyph.ChevronUp : IconGlyph.ChevronDown,
            SKRect.Create(ChevronZoneLeft + 8, Bounds.MidY - 7, 14, 14), textColor, 1.5f);
    }
}
