/*
 * Draws a circular radio indicator with an optional label and keeps its checked state in step with
 * a RadioGroup. Setting Group moves the button from one group's member list to another's. Setting
 * IsChecked to true goes through the group's Select, which calls SetChecked on every member, so
 * the other members end up unchecked. Other assignments call SetChecked directly. Update eases a
 * hover weight toward its target, and OnDraw blends colors by that weight.
 */
using System;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>Mutual-exclusion radio button with a label; belongs to a <see cref="RadioGroup"/>.</summary>
public class RadioButton : UiElement
{
    /// <summary>
    /// Diameter of the indicator; the label starts CircleSize / 2 + 8 past the circle's center,
    /// which is 26 pixels right of Bounds.Left.
    /// </summary>
    private const float CircleSize = 18;

    private RadioGroup? _group;
    private bool _isChecked;
    /// <summary>
    /// Weight from 0 to 1, eased toward 1 while hovered and enabled and toward 0 otherwise; OnDraw
    /// lerps its colors by it.
    /// </summary>
    private float _hoverMix;

    [Description("The mutual-exclusion group this button belongs to; assigning it registers the button.")]
    public RadioGroup? Group
    {
        get => _group;
        set
        {
            // Removing from the old group before adding keeps the button in only one member list;
            // reassigning the same group removes and re-adds it, so it still holds one entry.
            _group?.Members.Remove(this);
            _group = value;
            _group?.Members.Add(this);
        }
    }

    [Description("Whether this button is the selected one in its group. Setting true selects it and unchecks the others.")]
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Checking with a group routes through Select so the other members are unchecked;
            // unchecking, or checking without a group, flips only this button and leaves the
            // group's Selected as it was.
            if (value && Group is { } group) group.Select(this);
            else SetChecked(value);
        }
    }
    [Description("Text shown to the right of the circle.")]
    public string Text { get; set; } = "";
    [Description("Text size in logical pixels.")]
    public float FontSize { get; set; } = 13;
    [Description("Color of the label text; null follows the theme (Text).")]
    public SKColor? TextColor { get; set; }

    [Description("Raised when this button becomes the checked one.")]
    public event Action? Checked;

    /// <summary>
    /// Only a false-to-true change raises Checked, so Select can call this on every member without
    /// re-raising it for an already checked button.
    /// </summary>
    internal void SetChecked(bool value)
    {
        if (_isChecked == value) return;
        _isChecked = value;
        if (value) Checked?.Invoke();
    }

    /// <summary>
    /// A click only ever checks; clicking the checked button leaves it checked.
    /// </summary>
    protected internal override void OnClick() => IsChecked = true;

    public override void Update(float deltaSeconds)
    {
        _hoverMix = Animation.Approach(_hoverMix, (IsHovered && IsEffectivelyEnabled) ? 1f : 0f, deltaSeconds, Theme.Current.Motion.StateChange);
        base.Update(deltaSeconds);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        SKPoint center = new(Bounds.Left + CircleSize / 2, Bounds.MidY);
        float radius = CircleSize / 2;
        using SKPaint paint = new() { IsAntialias = true };

        if (_isChecked)
        {
            // Color priority: disabled first, then pressed, then the resting accent blended toward
            // the hover color by _hoverMix.
            paint.Color = !enabled ? theme.Color.AccentDisabled : IsPressed ? theme.Interaction.PressColor(theme.Color.Accent, theme.Color.TextOnAccent, theme.Color.AccentPressed) : Animation.Lerp(theme.Color.Accent, theme.Interaction.HoverColor(theme.Color.Accent, theme.Color.TextOnAccent, theme.Color.AccentHover), _hoverMix);
            canvas.DrawCircle(center, radius, paint);
            paint.Color = enabled ? theme.Color.TextOnAccent : theme.Color.TextDisabled;
            // Inner dot radius is 9 - 5.5 = 3.5 pixels.
            canvas.DrawCircle(center, radius - 5.5f, paint);
        }
        else
        {
            paint.Color = !enabled ? theme.Color.ControlDisabled : Animation.Lerp(theme.Color.Surface, theme.Interaction.HoverColor(theme.Color.Surface, theme.Color.Text, theme.Color.SurfaceHover), _hoverMix);
            canvas.DrawCircle(center, radius, paint);
            // The unchecked look is a filled disc plus a 1.5-pixel ring of the same radius.
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 1.5f;
            paint.Color = !enabled ? theme.Color.BorderDisabled : Animation.Lerp(theme.Color.Border, theme.Color.AccentHover, _hoverMix);
            canvas.DrawCircle(center, radius, paint);
        }

        if (string.IsNullOrEmpty(Text)) return;
        using SKFont font = theme.Typography.Font(FontSize);
        using SKPaint textPaint = new() { Color = enabled ? (TextColor ?? theme.Color.Text) : theme.Color.TextDisabled, IsAntialias = true };
        // Skia's Ascent is negative, so subtracting half of Ascent + Descent centers the text
        // vertically; for example, Ascent -12 and Descent 3 give a baseline of MidY + 4.5.
        float baseline = Bounds.MidY - (font.Metrics.Ascent + font.Metrics.Descent) / 2;
        canvas.DrawText(Text, center.X + CircleSize / 2 + 8, baseline, SKTextAlign.Left, font, textPaint);
    }
}
