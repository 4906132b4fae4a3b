/*
 * Shows a row of Maximum stars, where a pointer's x maps to a 1-based star index. Pointer down,
 * and pointer moves while pressed, store that index in _preview. OnDraw shows the preview in place
 * of the committed value while pressed. A click commits the preview to Value, or clears the rating
 * when AllowClear is set and the same star is picked again. Pointer up resets the preview to -1.
 * Filled stars are drawn as a path and empty ones through IconRenderer.
 */
using System;
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>Star rating control; click a star to set the value.</summary>
public class RatingControl : UiElement
{
    private int _value;
    /// <summary>
    /// -1 means no preview is active.
    /// </summary>
    private int _preview = -1;

    [Description("Number of stars.")]
    public int Maximum { get; set; } = 5;

    [Description("Current rating (0 = none); clamped to [0, Maximum].")]
    public int Value
    {
        get => _value;
        set
        {
            int clamped = Math.Clamp(value, 0, Maximum);
            if (clamped == _value) return;
            _value = clamped;
            ValueChanged?.Invoke(clamped);
        }
    }

    [Description("Clicking the star that equals the current value clears the rating.")]
    public bool AllowClear { get; set; } = true;

    [Description("Star diameter in logical pixels.")]
    public float StarSize { get; set; } = 24;

    [Description("Gap between stars.")]
    public float Spacing { get; set; } = 4;

    [Description("Raised when the committed rating changes, with the new value.")]
    public event Action<int>? ValueChanged;

    /// <summary>
    /// Each star owns its own width plus the gap to its right. With StarSize 24 and Spacing 4, an
    /// offset of 30 gives 30 / 28 = 1.07, truncated to 1, plus 1, so star 2. The clamp keeps points
    /// left or right of the row on star 1 or star Maximum.
    /// </summary>
    private int StarFromX(float x) => Math.Clamp((int)((x - Bounds.Left) / (StarSize + Spacing)) + 1, 1, Maximum);

    protected internal override void OnPointerDown(PointerEvent e) => _preview = StarFromX(e.Position.X);

    protected internal override void OnPointerMove(PointerEvent e)
    {
        if (IsPressed) _preview = StarFromX(e.Position.X);
    }

    protected internal override void OnClick()
    {
        int picked = _preview;
        _preview = -1;
        // For example, a value of 3 with star 3 clicked and AllowClear on becomes 0; clicking any
        // other star sets that star's number.
        Value = AllowClear && picked == _value ? 0 : picked;
    }

    protected internal override void OnPointerUp(PointerEvent e) => _preview = -1;

    protected override void OnDraw(SKCanvas canvas)
    {
        ThemeData theme = Theme.Current;
        bool enabled = IsEffectivelyEnabled;
        // The preview replaces the committed value only while pressed and only when a star has
        // been picked.
        int displayed = IsPressed && _preview >= 0 ? _preview : _value;

        for (int i = 0; i < Maximum; i++)
        {
            SKRect star = SKRect.Create(Bounds.Left + i * (StarSize + Spacing), Bounds.MidY - StarSize / 2, StarSize, StarSize);
            // Star i is filled when i < displayed, so a displayed value of 3 fills the first three
            // stars.
            if (i < displayed) DrawFilledStar(canvas, star, enabled ? theme.Color.Accent : theme.Color.AccentDisabled);
            else IconRenderer.Draw(canvas, IconGlyph.Star, star, enabled ? theme.Color.TextMuted : theme.Color.TextDisabled, 1.4f);
        }
    }

    private static void DrawFilledStar(SKCanvas canvas, SKRect rect, SKColor color)
    {
        float size = Math.Min(rect.Width, rect.Height);
        // The center is nudged down by 2% of the size.
        float cx = rect.MidX, cy = rect.MidY + size * 0.02f;
        using SKPath path = new();
        // Ten vertices alternate between an outer radius of 0.40 × size and an inner radius of
        // 0.17 × size. They start straight up at -π/2 and step by π/5 (36°).
        for (int i = 0; i < 10; i++)
        {
            float r = (i % 2 == 0 ? 0.40f : 0.17f) * size;
            float angle = -MathF.PI / 2 + i * MathF.PI / 5;
            SKPoint p = new(cx + MathF.Cos(angle) * r, cy + MathF.Sin(angle) * r);
            if (i == 0) path.MoveTo(p);
            else path.LineTo(p);
        }
        path.Close();
        using SKPaint paint = new() { IsAntialias = true, Color = color, Style = SKPaintStyle.Fill };
        canvas.DrawPath(path, paint);
    }
}
