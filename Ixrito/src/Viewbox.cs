/*
 * Scales one child, laid out at a fixed natural size, into this element's bounds. Layout places
 * the content at ContentSize from the bounds' top-left corner. Draw then maps that rectangle onto
 * the bounds with a translate and a scale, centered and clipped. Hit-testing stops at the viewbox
 * itself.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Scales its <see cref="Content"/> to fit the element's bounds. The content lays out at its
/// natural <see cref="ContentSize"/> and is scaled according to <see cref="Stretch"/> (uniformly
/// by default), centered and clipped to the bounds.
/// </summary>
public class Viewbox : UiElement
{
    private UiElement? _content;

    [Description("The element to scale; lay it out at ContentSize.")]
    public UiElement? Content
    {
        get => _content;
        set
        {
            // Replacing the content clears all children, so the content is the only child.
            _content = value;
            Children.Clear();
            if (value is not null) Children.Add(value);
        }
    }

    [Description("The content's natural (unscaled) size.")]
    public SKSize ContentSize { get; set; } = new(100f, 100f);

    [Description("How the content scales into the bounds.")]
    public Stretch Stretch { get; set; } = Stretch.Uniform;

    public override void Layout()
    {
        if (_content is {} content)
            content.ArrangeExact(SKRect.Create(Bounds.Left, Bounds.Top, ContentSize.Width, ContentSize.Height));
        base.Layout();
    }

    public override void Draw(SkiaSharp.SKCanvas canvas)
    {
        OnDraw(canvas);
        // A zero or negative ContentSize skips drawing, which avoids dividing by zero below.
        if (_content is not {} content || ContentSize.Width <= 0 || ContentSize.Height <= 0) return;
        float scaleX = Bounds.Width / ContentSize.Width;
        float scaleY = Bounds.Height / ContentSize.Height;
        (float sx, float sy) = Stretch switch
        {
            Stretch.None => (1f, 1f),
            Stretch.Fill => (scaleX, scaleY),
            Stretch.UniformToFill => (Math.Max(scaleX, scaleY), Math.Max(scaleX, scaleY)),
            _ => (Math.Min(scaleX, scaleY), Math.Min(scaleX, scaleY)),
        };
        canvas.Save();
        canvas.ClipRect(Bounds);
        float tx = Bounds.Left + (Bounds.Width - ContentSize.Width * sx) / 2;
        float ty = Bounds.Top + (Bounds.Height - ContentSize.Height * sy) / 2;
        // The content sits at Bounds.Left/Top in unscaled coordinates, so subtracting Left*sx puts
        // its left edge at tx after scaling, and likewise for the top edge.
        canvas.Translate(tx - Bounds.Left * sx, ty - Bounds.Top * sy);
        canvas.Scale(sx, sy);
        content.Draw(canvas);
        canvas.Restore();
    }

    protected override void OnDraw(SKCanvas canvas)
    {
    }

    public override UiElement? FindElementAt(SKPoint point)
    {
        // Children are not searched, because their bounds are in unscaled layout coordinates and
        // would not match the pointer.
        if (!IsHitTestVisible || !Bounds.Contains(point.X, point.Y)) return null;
        return this;
    }

    public override UiElement? FindFocusableAt(SKPoint point) => null;
}
