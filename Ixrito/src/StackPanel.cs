using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A panel that lays out children one at a time along an axis: vertically (the default) like
/// <c>VerticalFlowLayout</c>, or horizontally for toolbars, segmented controls, and chip/tag rows.
/// Children flow contiguously from the panel origin; there is no wrapping. With
/// <see cref="StretchCross"/> each child is stretched to fill the panel's cross (width for a vertical
/// stack, height for a horizontal one).
/// </summary>
public class StackPanel : Panel
{
    public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Stacked;
    [Description("Axis along which children are stacked.")]
    public Orientation Orientation { get; set; } = Orientation.Vertical;
    [Description("Gap between consecutive children, in logical pixels.")]
    public float Spacing { get; set; } = 8f;
    [Description("Inner padding on all four sides.")]
    public float Padding { get; set; }
    [Description("Top inset when it differs from Padding. Null uses Padding. A transcript uses it to push a short conversation down onto its composer while the inset still scrolls as content.")]
    public float? PaddingTop { get; set; }
    private float TopPad => PaddingTop ?? Padding;
    [Description("Left/right inset when it differs from Padding. Null uses Padding. A transcript uses it to keep its lead-in and run-out purely VERTICAL — those are scroll content, and letting them leak sideways indents the message column away from the composer it is supposed to share an edge with.")]
    public float? PaddingHorizontal { get; set; }
    private float SidePad => PaddingHorizontal ?? Padding;
    [Description("Per-gap override (previous child, next child) -> gap. Null uses Spacing for every gap.")]
    public Func<UiElement, UiElement, float>? SpacingBefore { get; set; }
    /// <summary>
    /// The override replaces Spacing for that gap. The layout later adds Spacing itself, so only
    /// the difference is applied.
    /// </summary>
    private float GapBefore(UiElement previous, UiElement next) => SpacingBefore?.Invoke(previous, next) ?? Spacing;
    [Description("When true, children are stretched to the panel's full size on the cross axis.")]
    public bool StretchCross { get; set; }
    [Description("When true, the panel resizes its main axis to fit its children (e.g. for use inside a ScrollView).")]
    public bool AutoSize { get; set; }

    public override void Layout()
    {
        float x = Bounds.Left + SidePad, y = Bounds.Top + TopPad;
        // The bottom inset uses Padding rather than TopPad, because PaddingTop affects only the
        // top.
        float innerWidth = Bounds.Width - SidePad * 2, innerHeight = Bounds.Height - TopPad - Padding;
        var available = new SKSize(innerWidth, innerHeight);
        UiElement? previous = null;

        foreach (var child in Children)
        {
            if (!child.IsVisible)
            {
                // Hidden children get an empty rect and do not move the previous child used for
                // gaps, so no gap is left behind them.
                child.Arrange(SKRect.Empty);
                continue;
            }
            if (previous != null)
            {
                // The gap already added after the previous child was Spacing, so only the
                // override's difference is added. For example, an override of 20 with Spacing 8
                // adds 12.
                float gap = GapBefore(previous, child) - Spacing;
                if (Orientation == Orientation.Vertical) y += gap; else x += gap;
            }
            previous = child;
            var desired = child.ResolveSize(available);
            float w = desired.Width, h = desired.Height;
            if (Orientation == Orientation.Vertical)
            {
                // StretchCross (the historical whole-panel stretch) or per-child alignment: default is
                // children at their natural width, left-aligned (CSS block-flow).
                float width = StretchCross || child.HorizontalAlignment != Alignment.Start ? innerWidth : w;
                child.Arrange(SKRect.Create(x, y, width, h));
                y += h + Spacing;
            }
            else
            {
                // StretchCross or per-child alignment: default is children at their natural height,
                // top-aligned.
                float height = StretchCross || child.VerticalAlignment != Alignment.Start ? innerHeight : h;
                child.Arrange(SKRect.Create(x, y, w, height));
                x += w + Spacing;
            }
        }

        base.Layout();

        // Size to content on the main axis: grow/shrink to the extent of the children (used by a
        // StackPanel hosted inside a ScrollView, which needs the measured length).
        if (AutoSize && Children.Count > 0)
        {
            UiElement? last = LastVisibleChild();
            if (Orientation == Orientation.Vertical)
            {
                // With no visible child, the panel shrinks to its top and bottom insets.
                float contentBottom = (last == null ? Bounds.Top + TopPad : last.Bounds.Bottom) + Padding;
                SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, RestoredCross(true), contentBottom - Bounds.Top));
            }
            else
            {
                // The right edge ends with SidePad, matching the left inset used at the start.
                float contentRight = (last == null ? Bounds.Left + SidePad : last.Bounds.Right) + SidePad;
                SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, contentRight - Bounds.Left, RestoredCross(false)));
            }
        }
    }

    private UiElement? LastVisibleChild()
    {
        for (int i = Children.Count - 1; i >= 0; i--)
            if (Children[i].IsVisible) return Children[i];
        return null;
    }

    // The cross-axis size an AutoSize panel returns to. Before its first frame the rect is zero, so
    // fall back to a declared pixel cross size, else to the children's own natural cross size.
    private float RestoredCross(bool vertical)
    {
        // The order matters: the laid-out size is preferred, then a percent size, then a declared
        // pixel size, then the children.
        if (WasArrangedThisFrame) return vertical ? Bounds.Width : Bounds.Height;
        if ((vertical ? WidthUnit : HeightUnit) == SizeUnit.Percent)
            return vertical ? Bounds.Width : Bounds.Height;
        float appDeclared = vertical ? AppSizeRequest.Width : AppSizeRequest.Height;
        if (appDeclared > 0) return appDeclared;
        float natural = 0;
        foreach (var child in Children)
        {
            var request = child.SizeRequest;
            natural = Math.Max(natural, vertical ? request.Width : request.Height);
        }
        // The fallback adds TopPad and Padding whatever the axis is.
        return natural + TopPad + Padding;
    }
}
