using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Picks a colour by hue, saturation and value: a saturation/value square, a hue strip beside
/// it, and a swatch with the hex code. Dragging in the square or the strip changes
/// <see cref="Color"/> and raises <see cref="ColorChanged"/>; the colour's alpha is kept.
/// </summary>
public class ColorPicker : UiElement
{
    private const float Gap = 10f;
    private const float HueWidth = 16f;

    private float _hue, _saturation, _value;
    private byte _alpha = 255;
    private Drag _drag;

    private enum Drag { None, Square, Hue }

    public ColorPicker()
    {
        Color = SKColors.White;
    }

    /// <summary>The picked colour. Setting it does not raise <see cref="ColorChanged"/>.</summary>
    [Description("The picked colour. Setting it moves the handles without raising ColorChanged.")]
    public SKColor Color
    {
        get => SKColor.FromHsv(_hue, _saturation, _value, _alpha);
        set
        {
            value.ToHsv(out float h, out float s, out float v);
            // Grey has no hue: keep the strip where it was so a drag to grey and back keeps it.
            if (s > 0f && v > 0f) _hue = h;
            _saturation = s;
            _value = v;
            _alpha = value.Alpha;
        }
    }

    /// <summary>Raised with the new colour while the user drags.</summary>
    public event Action<SKColor>? ColorChanged;

    private SKRect SquareRect
    {
        get
        {
            float size = Math.Max(0f, Math.Min(Bounds.Height, Bounds.Width - HueWidth - Gap));
            return SKRect.Create(Bounds.Left, Bounds.Top, size, size);
        }
    }

    private SKRect HueRect => SKRect.Create(SquareRect.Right + Gap, Bounds.Top, HueWidth, SquareRect.Height);

    private SKRect InfoRect => new(HueRect.Right + Gap, Bounds.Top, Bounds.Right, Bounds.Bottom);

    protected internal override void OnPointerDown(PointerEvent e)
    {
        if (e.Button != PointerButton.Left) return;
        _drag = SquareRect.Contains(e.Position) ? Drag.Square : HueRect.Contains(e.Position) ? Drag.Hue : Drag.None;
        Track(e.Position);
    }

    protected internal override void OnPointerMove(PointerEvent e)
    {
        if (IsPressed) Track(e.Position);
    }

    protected internal override void OnPointerUp(PointerEvent e) => _drag = Drag.None;

    private void Track(SKPoint p)
    {
        switch (_drag)
        {
            case Drag.Square:
            {
                var r = SquareRect;
                if (r.Width <= 0 || r.Height <= 0) return;
                _saturation = Math.Clamp((p.X - r.Left) / r.Width, 0f, 1f) * 100f;
                _value = (1f - Math.Clamp((p.Y - r.Top) / r.Height, 0f, 1f)) * 100f;
                break;
            }
            case Drag.Hue:
            {
                var r = HueRect;
                if (r.Height <= 0) return;
                _hue = Math.Clamp((p.Y - r.Top) / r.Height, 0f, 1f) * 359.9f;
                break;
            }
            default:
                return;
        }
        ColorChanged?.Invoke(Color);
    }

    protected override void OnDraw(SKCanvas canvas)
    {
        var theme = Theme.Current;
        var square = SquareRect;
        var hue = HueRect;
        using var paint = new SKPaint { IsAntialias = true };

        // The square: the pure hue, whitened to the left and darkened to the bottom.
        paint.Color = SKColor.FromHsv(_hue, 100f, 100f);
        canvas.DrawRoundRect(square, 4f, 4f, paint);
        using (var white = SKShader.CreateLinearGradient(new SKPoint(square.Left, 0), new SKPoint(square.Right, 0),
                   [SKColors.White, SKColors.White.WithAlpha(0)], SKShaderTileMode.Clamp))
        {
            paint.Shader = white;
            canvas.DrawRoundRect(square, 4f, 4f, paint);
        }
        using (var black = SKShader.CreateLinearGradient(new SKPoint(0, square.Top), new SKPoint(0, square.Bottom),
                   [SKColors.Black.WithAlpha(0), SKColors.Black], SKShaderTileMode.Clamp))
        {
            paint.Shader = black;
            canvas.DrawRoundRect(square, 4f, 4f, paint);
        }

        // The hue strip, red at both ends.
        var stops = Enumerable.Range(0, 7).Select(i => SKColor.FromHsv(i * 60f % 360f, 100f, 100f)).ToArray();
        stops[^1] = SKColor.FromHsv(0f, 100f, 100f);
        using (var rainbow = SKShader.CreateLinearGradient(new SKPoint(0, hue.Top), new SKPoint(0, hue.Bottom), stops, SKShaderTileMode.Clamp))
        {
            paint.Shader = rainbow;
            canvas.DrawRoundRect(hue, 4f, 4f, paint);
        }
        paint.Shader = null;

        // Handles: a ring in the square, a bar across the strip.
        using var ring = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2f, Color = SKColors.White };
        var at = new SKPoint(square.Left + square.Width * _saturation / 100f, square.Top + square.Height * (1f - _value / 100f));
        canvas.DrawCircle(at, 6f, ring);
        ring.Color = SKColors.Black.WithAlpha(120);
        ring.StrokeWidth = 1f;
        canvas.DrawCircle(at, 7.5f, ring);
        float hueY = hue.Top + hue.Height * _hue / 360f;
        ring.Color = SKColors.White;
        ring.StrokeWidth = 2f;
        canvas.DrawRoundRect(SKRect.Create(hue.Left - 2f, hueY - 3f, hue.Width + 4f, 6f), 2f, 2f, ring);

        // The swatch and its code.
        var info = InfoRect;
        if (info.Width <= 8f) return;
        var swatch = SKRect.Create(info.Left, info.Top, info.Width, Math.Min(40f, info.Height / 2f));
        paint.Color = Color;
        canvas.DrawRoundRect(swatch, 4f, 4f, paint);
        using var border = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = theme.Color.Border };
        canvas.DrawRoundRect(swatch, 4f, 4f, border);
        using var font = theme.Typography.MonoFont(11f);
        paint.Color = IsEffectivelyEnabled ? theme.Color.Text : theme.Color.TextDisabled;
        string hex = Color.ToString().ToUpperInvariant();
        string shown = TextElide.Fit(hex, font, info.Width) ?? "";
        canvas.DrawText(shown, info.Left, swatch.Bottom + 16f, SKTextAlign.Left, font, paint);
    }
}
