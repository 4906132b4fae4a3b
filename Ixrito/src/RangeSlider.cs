/*
 * Maps a lower and an upper value in [Minimum, Maximum] to two thumbs on a horizontal track.
 * Pointer down picks the nearer thumb and records the choice in _draggingUpper, which later
 * pointer moves reuse while pressed. Apply converts the pointer's x back to a value and assigns it
 * to the chosen property. Each setter clamps against the other end, so the lower value stays at or
 * below the upper, and it raises RangeChanged only when the stored value changes. OnDraw paints
 * the track, the filled span between the thumbs, then both thumbs.
 */
using System;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>Slider with two thumbs defining a lower/upper value range.</summary>
public class RangeSlider : UiElement
{
    private const float TrackThickness = 4;
    private const float ThumbRadius = 8;

    /// <summary>
    /// Defaults give a 0 to 100 range, matching the default Minimum and Maximum.
    /// </summary>
    private float _lower;
    private float _upper = 100;
    /// <summary>
    /// Set on pointer down and kept for the rest of the drag.
    /// </summary>
    private bool _draggingUpper;

    [Description("Lower end of the value range.")]
    public float Minimum { get; set; }

    [Description("Upper end of the value range.")]
    public float Maximum { get; set; } = 100;

    [Description("The range's lower value; clamped to [Minimum, UpperValue].")]
    public float LowerValue
    {
        get => _lower;
        set
        {
            // The value is raised to Minimum first, then capped at _upper. With Minimum 0, an
            // upper value of 40 and an input of 55, the result is 40.
            float clamped = Math.Min(Math.Max(value, Minimum), _upper);
            // Exact float equality suppresses the event when the value does not change.
            if (clamped == _lower) return;
            _lower = clamped;
            RangeChanged?.Invoke(_lower, _upper);
        }
    }

    [Description("The range's upper value; clamped to [LowerValue, Maximum].")]
    public float UpperValue
    {
        get => _upper;
        set
        {
            // Uses _lower as the floor, which wins when Maximum is below _lower.
            float clamped = Math.Max(Math.Min(value, Maximum), _lower);
            if (clamped == _upper) return;
            _upper = clamped;
            RangeChanged?.Invoke(_lower, _upper);
        }
    }

    [Description("Raised when either end changes, with (lower, upper).")]
    public event Action<float, float>? RangeChanged;

    /// <summary>
    /// The track is inset by ThumbRadius so a thumb at either end still fits inside Bounds.
    /// </summary>
    private float TrackLeft => Bounds.Left + ThumbRadius;
    private float TrackRight => Bounds.Right - ThumbRadius;

    private float ValueToX(float value)
    {
        float range = Maximum - Minimum;
        // A zero or negative range maps every value to TrackLeft.
        float normalized = range > 0 ? (value - Minimum) / range : 0;
        return TrackLeft + normalized * (TrackRight - TrackLeft);
    }

    private float XToValue(float x)
    {
        // Math.Max(1, …) keeps a narrow control from dividing by zero, and the clamp turns a
        // pointer past either end into Minimum or Maximum. For example, with TrackLeft 8,
        // TrackRight 208 and x 108, the ratio is 0.5, giving 50 on a 0 to 100 range.
        float normalized = Math.Clamp((x - TrackLeft) / Math.Max(1, TrackRight - TrackLeft), 0, 1);
        return Minimum + normalized * (Maximum - Minimum);
    }

    protected internal override void OnPointerDown(PointerEvent e)
    {
        float lowerDistance = Math.Abs(e.Position.X - ValueToX(_lower));
        float upperDistance = Math.Abs(e.Position.X - ValueToX(_upper));
        // A tie goes to the upper thumb unless it sits at Maximum, so overlapping thumbs can
        // always be dragged apart; the chosen thumb always has room to move.
        _draggingUpper = upperDistance < lowerDistance || (upperDistance == lowerDistance && _upper < Maximum);
        Apply(e.Position.X);
    }

    protected internal override void OnPointerMove(PointerEvent e)
    {
        // Moves count only during a press; plain hovering does not change values.
        if (IsPressed) Apply(e.Position.X);
    }

    private void Apply(float x)
    {
        // Because the setters clamp, dragging one thumb past the other stops it at the other
        // thumb's value.
        if (_draggingUpper) UpperValue = XToValue(x);
        else LowerValue = XToValue(x);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        using SKPaint paint = new() { IsAntialias = true };

        SKRect track = new(TrackLeft, Bounds.MidY - TrackThickness / 2, TrackRight, Bounds.MidY + TrackThickness / 2);
        paint.Color = enabled ? theme.Color.TrackBackground : theme.Color.ControlDisabled;
        canvas.DrawRoundRect(track, TrackThickness / 2, TrackThickness / 2, paint);

        SKRect range = new(ValueToX(_lower), track.Top, ValueToX(_upper), track.Bottom);
        paint.Color = enabled ? theme.Color.Accent : theme.Color.AccentDisabled;
        canvas.DrawRoundRect(range, TrackThickness / 2, TrackThickness / 2, paint);

        foreach (float value in new[] { _lower, _upper })
        {
            float x = ValueToX(value);
            // Both thumbs grow by one pixel on hover or press, not only the one being dragged.
            float radius = enabled && (IsPressed || IsHovered) ? ThumbRadius + 1 : ThumbRadius;
            paint.Color = enabled ? theme.Color.ThumbFill : theme.Color.TextDisabled;
            canvas.DrawCircle(x, Bounds.MidY, radius, paint);
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = 1;
            paint.Color = enabled ? theme.Color.Border : theme.Color.BorderDisabled;
            canvas.DrawCircle(x, Bounds.MidY, radius, paint);
            // The style is reset to Fill so the next thumb's disc is filled rather than stroked.
            paint.Style = SKPaintStyle.Fill;
        }
    }
}
