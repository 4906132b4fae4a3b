using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>A straight segment between opposite edges or corners of <see cref="UiElement.Bounds"/>.</summary>
public class Line : UiElement
{
    /// <summary>Line thickness in logical pixels.</summary>
    [Description("Line thickness in logical pixels.")]
    public float StrokeWidth { get; set; } = 2;

    /// <summary>Line color; null follows the theme (Border).</summary>
    [Description("Line color; null follows the theme (Border).")]
    public SKColor? Stroke { get; set; }

    /// <summary>How the endpoints map into Bounds: edge-to-edge horizontal/vertical, or corner-to-corner diagonals.</summary>
    [Description("How the endpoints map into Bounds: edge-to-edge horizontal/vertical, or corner-to-corner diagonals.")]
    public LineDirection Direction { get; set; }

    /// <summary>Length of each dash segment; 0 draws a solid line.</summary>
    [Description("Length of each dash segment; 0 draws a solid line.")]
    public float DashLength { get; set; }

    /// <summary>
    /// Draws nothing when StrokeWidth is zero or negative.
    /// </summary>
    protected override void OnDraw(SKCanvas canvas)
    {
        if (StrokeWidth <= 0)
        {
            return;
        }
        (SKPoint start, SKPoint stop) = Direction switch
        {
            LineDirection.Vertical => (new SKPoint(Bounds.MidX, Bounds.Top), new SKPoint(Bounds.MidX, Bounds.Bottom)),
            LineDirection.DiagonalDown => (new SKPoint(Bounds.Left, Bounds.Top), new SKPoint(Bounds.Right, Bounds.Bottom)),
            LineDirection.DiagonalUp => (new SKPoint(Bounds.Left, Bounds.Bottom), new SKPoint(Bounds.Right, Bounds.Top)),
            _ => (new SKPoint(Bounds.Left, Bounds.MidY), new SKPoint(Bounds.Right, Bounds.MidY)),
        };
        using SKPaint paint = new() { Color = Stroke ?? Theme.Current.Color.Border, StrokeWidth = StrokeWidth, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
        using SKPathEffect? dash = DashLength > 0 ? SKPathEffect.CreateDash([DashLength, DashLength * 0.6f], 0) : null;
        paint.PathEffect = dash;
        canvas.DrawLine(start, stop, paint);
    }
}

/// <summary>An axis-aligned rectangle with optional fill, outline, and rounded corners.</summary>
public class Rectangle : UiElement
{
    /// <summary>Outline thickness; 0 draws no outline.</summary>
    [Description("Outline thickness; 0 draws no outline.")]
    public float StrokeWidth { get; set; } = 1;

    /// <summary>Interior color; null draws no fill.</summary>
    [Description("Interior color; null draws no fill.")]
    public SKColor? Fill { get; set; }

    /// <summary>Outline color; null follows the theme (Border).</summary>
    [Description("Outline color; null follows the theme (Border).")]
    public SKColor? Stroke { get; set; }

    /// <summary>Corner radius of both fill and outline.</summary>
    [Description("Corner radius of both fill and outline.")]
    public float CornerRadius { get; set; }

    protected override void OnDraw(SKCanvas canvas)
    {
        using SKPaint paint = new() { IsAntialias = true };
        // A fill with zero alpha is skipped, because it would draw nothing.
        if (Fill is SKColor fill && fill.Alpha > 0)
        {
            paint.Color = fill;
            canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, paint);
        }
        if (StrokeWidth > 0)
        {
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = StrokeWidth;
            // The stroke is centred on Bounds, so half the outline falls outside the element.
            paint.Color = Stroke ?? Theme.Current.Color.Border;
            canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, paint);
        }
    }
}

/// <summary>A line with an arrowhead at its end (and optionally its start) — for flows and pointers.</summary>
public class Arrow : UiElement
{
    /// <summary>Shaft thickness in logical pixels.</summary>
    [Description("Shaft thickness in logical pixels.")]
    public float StrokeWidth { get; set; } = 2;

    /// <summary>Draws a head at the line's end point.</summary>
    [Description("Draws a head at the line's end point.")]
    public bool ArrowEnd { get; set; } = true;

    /// <summary>Draws a head at the line's start point.</summary>
    [Description("Draws a head at the line's start point.")]
    public bool ArrowStart { get; set; }

    /// <summary>Arrowhead length in logical pixels.</summary>
    [Description("Arrowhead length in logical pixels.")]
    public float HeadLength { get; set; } = 10;

    /// <summary>Arrow color; null follows the theme (Border).</summary>
    [Description("Arrow color; null follows the theme (Border).")]
    public SKColor? Stroke { get; set; }

    /// <summary>How the endpoints map into Bounds (same mapping as Line).</summary>
    [Description("How the endpoints map into Bounds (same mapping as Line).")]
    public LineDirection Direction { get; set; }

    protected override void OnDraw(SKCanvas canvas)
    {
        if (StrokeWidth <= 0)
        {
            return;
        }
        (SKPoint start, SKPoint stop) = Direction switch
        {
            LineDirection.Vertical => (new SKPoint(Bounds.MidX, Bounds.Top), new SKPoint(Bounds.MidX, Bounds.Bottom)),
            LineDirection.DiagonalDown => (new SKPoint(Bounds.Left, Bounds.Top), new SKPoint(Bounds.Right, Bounds.Bottom)),
            LineDirection.DiagonalUp => (new SKPoint(Bounds.Left, Bounds.Bottom), new SKPoint(Bounds.Right, Bounds.Top)),
            _ => (new SKPoint(Bounds.Left, Bounds.MidY), new SKPoint(Bounds.Right, Bounds.MidY)),
        };
        SKColor color = Stroke ?? Theme.Current.Color.Border;
        using SKPaint paint = new() { Color = color, StrokeWidth = StrokeWidth, IsAntialias = true, StrokeCap = SKStrokeCap.Round };
        canvas.DrawLine(start, stop, paint);

        // The direction is taken from the same endpoints as the shaft, so the heads line up with
        // it.
        float deltaX = stop.X - start.X;
        float deltaY = stop.Y - start.Y;
        float length = MathF.Sqrt(deltaX * deltaX + deltaY * deltaY);
        // A zero-size Bounds leaves no direction to point a head along; the unit vector below
        // would divide by zero.
        if (length < 0.001f)
        {
            return;
        }
        float unitX = deltaX / length;
        float unitY = deltaY / length;
        using SKPaint fill = new() { Color = color, IsAntialias = true };
        if (ArrowEnd)
        {
            DrawHead(canvas, fill, stop, unitX, unitY);
        }
        if (ArrowStart)
        {
            DrawHead(canvas, fill, start, -unitX, -unitY);
        }
    }

    /// <summary>
    /// The tip sits at the endpoint and the base lies HeadLength back along the shaft. The two base
    /// corners sit 0.55×HeadLength either side, on the perpendicular (-uy, ux), so a length of 10
    /// gives an 11-wide base.
    /// </summary>
    private void DrawHead(SKCanvas canvas, SKPaint fill, SKPoint tip, float ux, float uy)
    {
        float length = HeadLength;
        float width = HeadLength * 0.55f;
        float baseX = tip.X - ux * length;
        float baseY = tip.Y - uy * length;
        using SKPath head = new();
        head.MoveTo(tip);
        head.LineTo(baseX - uy * width, baseY + ux * width);
        head.LineTo(baseX + uy * width, baseY - ux * width);
        head.Close();
        canvas.DrawPath(head, fill);
    }
}

/// <summary>An equilateral polygon — a triangle with Sides = 3, or any n-sided symmetric shape.</summary>
public class RegularPolygon : UiElement
{
    /// <summary>Number of outer vertices (3 = triangle, 5 = pentagon, 6 = hexagon); clamped to at least 3.</summary>
    [Description("Number of outer vertices (3 = triangle, 5 = pentagon, 6 = hexagon); clamped to at least 3.")]
    public int Sides { get; set; } = 3;

    /// <summary>0 draws a regular polygon; values toward 1 pull alternate vertices inward, making a star (0.5 is a classic five-point star with Sides = 5).</summary>
    [Description("0 draws a regular polygon; values toward 1 pull alternate vertices inward, making a star (0.5 is a classic five-point star with Sides = 5).")]
    public float PointInset { get; set; }

    /// <summary>Outline thickness; 0 draws no outline.</summary>
    [Description("Outline thickness; 0 draws no outline.")]
    public float StrokeWidth { get; set; } = 1;

    /// <summary>Interior color; null draws no fill.</summary>
    [Description("Interior color; null draws no fill.")]
    public SKColor? Fill { get; set; }

    /// <summary>Outline color; null follows the theme (Border).</summary>
    [Description("Outline color; null follows the theme (Border).")]
    public SKColor? Stroke { get; set; }

    protected override void OnDraw(SKCanvas canvas)
    {
        // Fewer than 3 sides would give no area. The inset cap at 0.95 keeps the inner points off
        // the centre.
        int sides = Math.Max(3, Sides);
        float inset = Math.Clamp(PointInset, 0f, 0.95f);
        // Separate radii stretch the shape to fill a non-square Bounds, so it is only equilateral
        // in a square.
        float radiusX = Bounds.Width / 2;
        float radiusY = Bounds.Height / 2;
        float centerX = Bounds.MidX;
        float centerY = Bounds.MidY;
        using SKPath path = new();
        // First vertex straight up; stars alternate between the outer and inset radius.
        int points = inset > 0 ? sides * 2 : sides;
        for (int i = 0; i < points; i++)
        {
            // Points are spread evenly from straight up (-90°), clockwise in screen space, where y
            // points down.
            float angle = -MathF.PI / 2 + i * MathF.PI * 2 / points;
            // In a star the odd points are the inner ones. PointInset 0.5 with 5 sides puts them
            // at half the radius.
            float factor = inset > 0 && i % 2 == 1 ? 1 - inset : 1f;
            SKPoint point = new(centerX + MathF.Cos(angle) * radiusX * factor, centerY + MathF.Sin(angle) * radiusY * factor);
            if (i == 0)
            {
                path.MoveTo(point);
            }
            else
            {
                path.LineTo(point);
            }
        }
        path.Close();

        using SKPaint paint = new() { IsAntialias = true, StrokeJoin = SKStrokeJoin.Round };
        if (Fill is SKColor fill && fill.Alpha > 0)
        {
            paint.Color = fill;
            canvas.DrawPath(path, paint);
        }
        if (StrokeWidth > 0)
        {
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = StrokeWidth;
            paint.Color = Stroke ?? Theme.Current.Color.Border;
            canvas.DrawPath(path, paint);
        }
    }
}

/// <summary>A circular arc or, with Closed, a filled pie slice — progress rings, sweeps, logo marks.</summary>
public class Arc : UiElement
{
    /// <summary>Where the arc begins, in degrees (0 = three o'clock, clockwise; -90 = twelve o'clock).</summary>
    [Description("Where the arc begins, in degrees (0 = three o'clock, clockwise; -90 = twelve o'clock).")]
    public float StartAngle { get; set; } = -90;

    /// <summary>How far the arc sweeps, in degrees (360 is a full ring).</summary>
    [Description("How far the arc sweeps, in degrees (360 is a full ring).")]
    public float SweepAngle { get; set; } = 270;

    /// <summary>Arc thickness; 0 draws no stroke.</summary>
    [Description("Arc thickness; 0 draws no stroke.")]
    public float StrokeWidth { get; set; } = 2;

    /// <summary>True closes the arc through the center — a pie slice that can be filled.</summary>
    [Description("True closes the arc through the center — a pie slice that can be filled.")]
    public bool Closed { get; set; }

    /// <summary>Interior color for closed (pie) arcs; null draws no fill.</summary>
    [Description("Interior color for closed (pie) arcs; null draws no fill.")]
    public SKColor? Fill { get; set; }

    /// <summary>Arc color; null follows the theme (Border).</summary>
    [Description("Arc color; null follows the theme (Border).")]
    public SKColor? Stroke { get; set; }

    protected override void OnDraw(SKCanvas canvas)
    {
        using SKPath path = new();
        if (Closed)
        {
            // A full closed sweep degenerates to nothing; 359.99 is the largest honest pie slice.
            path.MoveTo(Bounds.MidX, Bounds.MidY);
            // The false argument starts the arc with a line from the centre instead of a new
            // contour, so the slice closes back through the centre.
            path.ArcTo(Bounds, StartAngle, Math.Clamp(SweepAngle, -359.99f, 359.99f), false);
            path.Close();
        }
        else
        {
            // An open arc takes the sweep unclamped, so 360 gives a full ring.
            path.AddArc(Bounds, StartAngle, SweepAngle);
        }
        using SKPaint paint = new() { IsAntialias = true, StrokeCap = SKStrokeCap.Round };
        // Only a closed slice is filled; Fill is ignored when Closed is false.
        if (Closed && Fill is SKColor fill && fill.Alpha > 0)
        {
            paint.Color = fill;
            canvas.DrawPath(path, paint);
        }
        if (StrokeWidth > 0)
        {
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = StrokeWidth;
            paint.Color = Stroke ?? Theme.Current.Color.Border;
            canvas.DrawPath(path, paint);
        }
    }
}

/// <summary>An arbitrary SVG path draw — icons and logo marks as vector data. Scaled uniformly to fit Bounds.</summary>
public class VectorPath : UiElement
{
    private SKPath? _parsed;

    private string _data = "";

    /// <summary>SVG path data (e.g. "M 10 10 L 90 50 Z") — what design tools export. Invalid data draws nothing.</summary>
    [Description("SVG path data (e.g. \"M 10 10 L 90 50 Z\") — what design tools export. Invalid data draws nothing.")]
    public string Data
    {
        get => _data;
        set
        {
            // Re-setting the same text keeps the parsed path and does not parse it again.
            if (_data == value)
            {
                return;
            }
            _data = value;
            // The old path is disposed before the new one is parsed, so a failed parse leaves null
            // and draws nothing.
            _parsed?.Dispose();
            _parsed = null;
            try
            {
                // A parse that returns null, as well as one that throws, leaves nothing to draw.
                _parsed = SKPath.ParseSvgPathData(value);
            }
            catch (Exception)
            {
                _parsed = null;
            }
        }
    }

    /// <summary>Interior color; null draws no fill.</summary>
    [Description("Interior color; null draws no fill.")]
    public SKColor? Fill { get; set; }

    /// <summary>Outline width; 0 draws no outline.</summary>
    [Description("Outline thickness; 0 draws no outline.")]
    public float StrokeWidth { get; set; } = 1;

    /// <summary>Outline color; null follows the theme (Border).</summary>
    [Description("Outline color; null follows the theme (Border).")]
    public SKColor? Stroke { get; set; }

    protected override void OnDraw(SKCanvas canvas)
    {
        if (_parsed is null || _parsed.IsEmpty)
        {
            return;
        }
        SKRect bounds = _parsed.TightBounds;
        // A path that is only a flat line would give a zero bounds dimension and an infinite
        // scale, so it draws nothing.
        if (bounds.Width <= 0 || bounds.Height <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }
        // Uniform fit, centered — icons keep their aspect; non-uniform targets pad, never distort.
        float scale = Math.Min(Bounds.Width / bounds.Width, Bounds.Height / bounds.Height);
        float scaledWidth = bounds.Width * scale;
        float scaledHeight = bounds.Height * scale;
        float left = Bounds.MidX - scaledWidth / 2;
        float top = Bounds.MidY - scaledHeight / 2;

        // The transform is applied right to left: move the path's corner to the origin, scale it,
        // then place it centred in Bounds.
        canvas.Save();
        canvas.Translate(left, top);
        canvas.Scale(scale);
        canvas.Translate(-bounds.Left, -bounds.Top);

        using SKPaint paint = new() { IsAntialias = true };
        if (Fill is SKColor fill && fill.Alpha > 0)
        {
            paint.Color = fill;
            canvas.DrawPath(_parsed, paint);
        }
        if (StrokeWidth > 0)
        {
            paint.Style = SKPaintStyle.Stroke;
            // Divided by the scale above so the outline keeps its width on screen.
            paint.StrokeWidth = StrokeWidth / scale;
            paint.Color = Stroke ?? Theme.Current.Color.Border;
            canvas.DrawPath(_parsed, paint);
        }
        // Restore undoes the transform for the elements drawn after this one.
        canvas.Restore();
    }
}
