using System.ComponentModel;
using SkiaSharp;

namespace Ixrito
{
    /// <summary>
    /// Horizontal command strip: a raised surface that lays its children out left-to-right at
    /// their preferred size, vertically centered. Items are plain <see cref="UiElement"/>s —
    /// put <see cref="Button"/>s and <see cref="ToggleButton"/>s in.
    /// </summary>
    public class ToolBar : Panel
    {
        /// <summary>Gap between consecutive items.</summary>
        [Description("Gap between consecutive items.")]
        public float Spacing { get; set; } = 6f;
        /// <summary>Inner horizontal padding.</summary>
        [Description("Inner horizontal padding.")]
        public float Padding { get; set; } = 8f;

        public ToolBar() => CornerRadius = 8f;

        protected override SKColor ResolveBackground(ThemeData theme) => Background ?? theme.Color.Surface;

        protected override void OnDraw(SKCanvas canvas)
        {
            // The bar sits on the window background, so the surface shade + border carry the edge.
            base.OnDraw(canvas);
            using var border = new SKPaint { Style = SKPaintStyle.Stroke, StrokeWidth = 1f, Color = Theme.Current.Color.Border, IsAntialias = true };
            canvas.DrawRoundRect(Bounds, CornerRadius, CornerRadius, border);
        }

        public override void Layout()
        {
            var x = Bounds.Left + Padding;
            foreach (var child in Children)
            {
                // Children keep their own width; a zero-width child takes no room beyond the
                // spacing.
                var width = child.Bounds.Width;
                // A child with no height fills the bar less 6 above and below.
                var height = child.Bounds.Height > 0 ? child.Bounds.Height : Bounds.Height - 12f;
                child.ArrangeExact(SKRect.Create(x, Bounds.MidY - height / 2f, width, height));
                // Items past the right edge are not wrapped or clipped here.
                x += width + Spacing;
            }
            base.Layout();
        }
    }
}
