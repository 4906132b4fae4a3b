using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A horizontal value slider: a track, an accent-filled portion below the value, and a draggable thumb.
/// </summary>
public class Slider : UiElement
{
    private const float TrackThickness = 4f;
    private const float ThumbRadius = 8f;

    private float _value;

    private float _minimum;
    /// <summary>
    /// Lower end of the value range. Raising it above <see cref="Value"/> drags <c>Value</c> up with it.
    /// </summary>
    [Description("Lower end of the value range. Raising it above Value drags Value up with it.")]
    public float Minimum
    {
        get => _minimum;
        set { _minimum = value; ClampToRange(); }
    }

    private float _maximum = 100f;
    /// <summary>
    /// Upper end of the value range. Lowering it below <see cref="Value"/> drags <c>Value</c> down with it.
    /// </summary>
    [Description("Upper end of the value range. Lowering it below Value drags Value down with it.")]
    public float Maximum
    {
        get => _maximum;
        set { _maximum = value; ClampToRange(); }
    }

    /// <summary>
    /// Re-clamps the current value into the best-effort ordering [Minimum, Maximum] — called whenever
    /// those ends change, since the value's own legal range moved with them.
    /// </summary>
    private void ClampToRange()
    {
        // Min/Max ordering tolerates Minimum greater than Maximum without Math.Clamp throwing.
        float clamped = Math.Clamp(
            _value,
            Math.Min(_minimum, _maximum),
            Math.Max(_minimum, _maximum));
        // ValueChanged fires only on an actual change, not on every range edit.
        if (clamped == _value)
            return;
        _value = clamped;
        ValueChanged?.Invoke(clamped);
    }

    /// <summary>Current value; clamped to <c>[Minimum, Maximum]</c> — and kept there when the range moves.</summary>
    [Description("Current value; clamped to [Minimum, Maximum] — and kept there when the range moves.")]
    public float Value
    {
        get => _value;
        set
        {
            // Keep the best-effort Math.Min/Math.Max ordering ClampToRange uses — a hard Value.Clamp here
            // would throw the instant the range itself is swapped (Maximum < Minimum) while setting Value.
            float clamped = Math.Clamp(
                value,
                Math.Min(_minimum, _maximum),
                Math.Max(_minimum, _maximum));
            // Setting an equal value, or one clamped back to the current value, raises no event.
            if (clamped == _value)
                return;
            _value = clamped;
            ValueChanged?.Invoke(clamped);
        }
    }

    /// <summary>Raised whenever <see cref="Value"/> changes, with the new value.</summary>
    [Description("Raised whenever Value changes, with the new value.")]
    public event Action<float>? ValueChanged;

    protected internal override void OnPointerDown(PointerEvent e) => SetValueFromPointer(e.Position.X);

    protected internal override void OnPointerMove(PointerEvent e)
    {
        if (IsPressed)
            SetValueFromPointer(e.Position.X);
    }

    /// <summary>
    /// The usable track is inset by ThumbRadius on both sides so the thumb's centre never leaves
    /// Bounds.
    /// </summary>
    private void SetValueFromPointer(float x)
    {
        float trackLeft = Bounds.Left + ThumbRadius;
        float trackRight = Bounds.Right - ThumbRadius;
        float trackWidth = trackRight - trackLeft;
        // Bounds narrower than two thumb radii leave the value unchanged.
        if (trackWidth <= 0f)
            return;
        float t = Math.Clamp((x - trackLeft) / trackWidth, 0f, 1f);
        // Going through Value applies clamping and the change event; with Minimum 0, Maximum 100
        // and t 0.25 the value becomes 25.
        Value = Minimum + (t * (Maximum - Minimum));
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        float trackLeft = Bounds.Left + ThumbRadius;
        float trackRight = Bounds.Right - ThumbRadius;
        float range = Maximum - Minimum;
        // A zero or inverted range pins the thumb at the left end instead of dividing by zero or
        // running backwards.
        float t = range > 0f ? (_value - Minimum) / range : 0f;
        float thumbX = trackLeft + (t * (trackRight - trackLeft));

        ThemeData theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        using var paint = new SKPaint { IsAntialias = true };

        // Track groove + accent fill + thumb.
        var track = new SKRect(trackLeft, Bounds.MidY - (TrackThickness / 2f), trackRight, Bounds.MidY + (TrackThickness / 2f));
        paint.Color = enabled ? theme.Color.TrackBackground : theme.Color.ControlDisabled;
        canvas.DrawRoundRect(track, TrackThickness / 2f, TrackThickness / 2f, paint);

        var filled = new SKRect(track.Left, track.Top, thumbX, track.Bottom);
        paint.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
        canvas.DrawRoundRect(filled, TrackThickness / 2f, TrackThickness / 2f, paint);

        // The thumb grows by 2 while pressed and 1 while hovered, only when enabled.
        float radius = enabled
            ? IsPressed ? ThumbRadius + 2f : IsHovered ? ThumbRadius + 1f : ThumbRadius
            : ThumbRadius;

        paint.Color = enabled ? theme.Color.ThumbFill : theme.Color.TextDisabled;
        canvas.DrawCircle(thumbX, Bounds.MidY, radius, paint);

        paint.Style = SKPaintStyle.Stroke;
        paint.StrokeWidth = 1f;
        paint.Color = enabled ? theme.Color.Border : theme.Color.BorderDisabled;
        canvas.DrawCircle(thumbX, Bounds.MidY, radius, paint);
        // Style is reset to fill even though the paint is disposed right after.
        paint.Style = SKPaintStyle.Fill;
    }
}
