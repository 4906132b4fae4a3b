/*
 * A bordered button with a text label and a chevron that, on a left press, opens a MenuPopup of
 * its Items below itself. _isOpen is set when the popup opens and cleared by its close callback.
 * While set it blocks reopening, shows the pressed fill and flips the chevron upward. Each Update
 * eases _hoverMix toward 1 while the button is hovered and enabled and toward 0 otherwise, and
 * OnDraw uses it to blend the surface into the hover colour.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

public class DropDownButton : UiElement
{
    [Description("Text shown before the chevron.")]
    public string Text { get; set; } = "";

    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13f;

    [Description("The menu items shown when opened.")]
    public List<MenuItem> Items { get; } = [];

    private bool _isOpen;
    /// <summary>
    /// The hover blend factor, moved by Animation.Approach at the theme's state-change speed.
    /// </summary>
    private float _hoverMix;

    public override void Update(float deltaSeconds)
    {
        _hoverMix = Animation.Approach(_hoverMix, IsHovered && IsEffectivelyEnabled ? 1f : 0f, deltaSeconds, Theme.Current.Motion.StateChange);
        base.Update(deltaSeconds);
    }

    protected internal override void OnPointerDown(PointerEvent e)
    {
        // Opens on pointer down rather than on click. Right presses, an empty Items list, an open
        // popup or a missing Scene open nothing.
        if (e.Button != PointerButton.Left || _isOpen || Scene == null || Items.Count == 0)
        {
            return;
        }

        _isOpen = true;
        Scene.OpenPopup(
            new MenuPopup(Items, placement: MenuPopup.MenuPlacement.Below, anchor: this, fontSize: FontSize),
            onClosed: () => _isOpen = false,
            lightDismiss: true);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        var enabled = IsEffectivelyEnabled;

        // Caps the radius at half the height, so short buttons become pill-shaped instead of
        // over-rounded.
        var radius = Math.Min(theme.CornerRadius.Button, Bounds.Height / 2);
        var basePaint = theme.Color.Surface;
        // Disabled wins, then the open (pressed) fill, otherwise the animated blend between
        // surface and hover.
        var fill = !enabled
            ? theme.Color.ControlDisabled
            : _isOpen
            ? theme.Interaction.PressColor(basePaint, theme.Color.Text, theme.Color.SurfacePressed)
            : Animation.Lerp(basePaint, theme.Interaction.HoverColor(basePaint, theme.Color.Text, theme.Color.SurfaceHover), _hoverMix);
        using (var borderPaint = new SKPaint { Color = fill, IsAntialias = true })
        {
            canvas.DrawRoundRect(Bounds, radius, radius, borderPaint);
            borderPaint.Style = SKPaintStyle.Stroke;
            borderPaint.StrokeWidth = 1f;
            borderPaint.Color = enabled ? theme.Color.Border : theme.Color.BorderDisabled;
            canvas.DrawRoundRect(Bounds, radius, radius, borderPaint);

            var textColor = enabled ? theme.Color.Text : theme.Color.TextDisabled;
            using var font = theme.Typography.Font(FontSize);
            using var paint = new SKPaint { Color = textColor, IsAntialias = true };
            var baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
            // The label starts 14 px in. The 14 px chevron starts 26 px from the right edge,
            // leaving 12 px of right padding.
            canvas.DrawText(Text, Bounds.Left + 14, baseline, SKTextAlign.Left, font, paint);

            IconRenderer.Draw(
                canvas,
                _isOpen ? IconGlyph.ChevronUp : IconGlyph.ChevronDown,
                SKRect.Create(Bounds.Right - 26, Bounds.MidY - 7, 14, 14),
                enabled ? theme.Color.TextMuted : theme.Color.TextDisabled,
                strokeWidth: 1.5f);
        }
    }
}
