/*
 * Places visible children left to right in rows and wraps when the next child would cross the
 * right padding edge. It then sets its own height to the bottom of the last row. Children with no
 * size request are first laid out at the remaining row width to measure them.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>Lays its children out in wrapping rows: each child's SizeRequest, filled greedily to the panel's width.</summary>
public class WrapPanel : Panel
{
    public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Flow;

    [Description("Inner padding on all four sides.")]
    public float Padding { get; set; }

    [Description("Horizontal gap between items in a row.")]
    public float ItemSpacing { get; set; } = 8f;

    [Description("Vertical gap between rows.")]
    public float RowSpacing { get; set; } = 8f;

    public override void Layout()
    {
        float x = Bounds.Left + Padding;
        float y = Bounds.Top + Padding;
        float rowHeight = 0f;
        float wrapRight = Bounds.Right - Padding;
        foreach (var child in Children)
        {
            if (!child.IsVisible)
            {
                // Hidden children get an empty rectangle and take no space in the rows.
                child.Arrange(SKRect.Empty);
                continue;
            }
            var size = child.SizeRequest;
            if (size.Width <= 0 && size.Height <= 0)
            {
                // Measures the child by arranging it at the remaining width with a height of 1,
                // laying it out and reading back its bounds.
                child.Arrange(SKRect.Create(x, y, Math.Max(1f, wrapRight - x), 1f));
                child.Layout();
                size = child.Bounds.Size;
            }
            float w = size.Width;
            float h = size.Height;
            // A wrap happens only when the row already holds an item, so an over-wide child stays
            // alone on its row. Width 100, no padding, widths 60 and 50: x = 68 and 68 + 50 > 100,
            // so the second child wraps.
            if (x > Bounds.Left + Padding && x + w > wrapRight)
            {
                x = Bounds.Left + Padding;
                y += rowHeight + RowSpacing;
                rowHeight = 0f;
            }
            child.Arrange(SKRect.Create(x, y, w, h));
            x += w + ItemSpacing;
            rowHeight = Math.Max(rowHeight, h);
        }
        base.Layout();
        // With no children, the height is just the padding on both sides.
        float contentBottom = Children.Count > 0 ? y + rowHeight + Padding : Bounds.Top + Padding * 2f;
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, contentBottom - Bounds.Top));
    }
}
