using System;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// A filter row: a segmented control, a drop-down list, and the search box.
/// </summary>
/// <remarks>
/// The segmented control is given a reserved width, wider than the segments'
/// text alone; see <see cref="SegmentsOwnWidth"/>.
/// </remarks>
public class FilterStrip : Panel
{
    /// <summary>
    /// The segmented control's default width — 236 px.
    /// </summary>
    public const float SegmentsWidth = 236;

    /// <summary>The filter strip's reserved width for the segments control — wider than the segment's text alone needs.</summary>
    public float SegmentsOwnWidth { get; set; } = SegmentsWidth;

    /// <summary>The list-control's width — 176 px.</summary>
    public const float ListWidth = 176;

    /// <summary>The search box's width — 240 px.</summary>
    public const float SearchWidth = 240;

    /// <summary>The smallest search width while sharing the strip with
    /// the other controls — the segmented control keeps its
    /// width, the search box gives way first.</summary>
    public const float SearchFloor = 120;

    private const float Pad = 16;
    private const float Gap = 8;

    /// <summary>
    /// The controls' height.
    /// </summary>
    public const float ControlHeight = 28;

    /// <summary>
    /// The segmented control.
    /// </summary>
    public SegmentedControl Segments { get; } = new();

    /// <summary>The list.</summary>
    public ComboBox List { get; } = new();

    /// <summary>The search box.</summary>
    public SearchBox Search { get; } = new();

    /// <summary>Whether the search control is shown. Off for filter rows that need only the organization controls.</summary>
    public bool ShowSearch { get; set; } = true;

    /// <summary>A segmented control, a list control, and a search box, in
    /// that order — order is placement precedence.</summary>
    public FilterStrip()
    {
        // Order is placement precedence: segmented control first, then the list, then
        // the search box last.
        Children.Add(Segments);
        Children.Add(List);
        Children.Add(Search);
    }

    /// <inheritdoc />
    public override void Layout()
    {
        var y = Bounds.Top + ((Bounds.Height - ControlHeight) / 2f);
        var x = Bounds.Left + Pad;
        var right = Bounds.Right - Pad;

        // Controls are placed left to right at their own width. When the strip
        // is too narrow, the search box shrinks or hides first, then the list,
        // then the segmented control.
        float Gapped(float w) => w > 0 ? w + Gap : 0;

        float Place(UiElement control, float x, float width)
        {
            // A control that does not fit before the right edge is hidden, not clipped, and takes
            // no gap.
            if (width <= 0 || x + width > right)
            {
                control.Arrange(SKRect.Empty);
                return x;
            }
            control.Arrange(SKRect.Create(x, y, width, ControlHeight));
            return x + width + Gap;
        }

        var available = right - x;
        // Empty segments or an empty list take no width and no gap.
        var segmentsOwnWidth = Segments.Items.Count == 0 ? 0 : SegmentsOwnWidth;
        var listWidth = List.Items.Count == 0 ? 0 : ListWidth;
        var searchWidth = ShowSearch ? SearchWidth : 0;
        // With room short, the search box takes what is left, e.g. available 500 with 236 and 176:
        // 500 − 236 − 184 − 8 = 72, under the 120 floor, so it hides.
        if (available < segmentsOwnWidth + Gapped(listWidth) + Gapped(searchWidth) && searchWidth > 0)
        {
            // The search box gives way first: whatever space is left after
            // the segmented control and the list control, unless that falls
            // below the floor — then the box hides too.
            searchWidth = MathF.Max(0, available - segmentsOwnWidth - Gapped(listWidth) - Gap);
            if (searchWidth < SearchFloor)
            {
                searchWidth = 0;
            }
        }
        // Checked after the search box has given way, so the list hides only when it still does
        // not fit with no search box.
        if (available < segmentsOwnWidth + Gapped(listWidth) + Gapped(searchWidth))
        {
            listWidth = 0;
        }

        // The segments hide only when they alone exceed the strip.
        if (available < segmentsOwnWidth)
        {
            segmentsOwnWidth = 0;
        }

        x = Place(Segments, x, segmentsOwnWidth);
        x = Place(List, x, listWidth);
        _ = Place(Search, x, searchWidth);
        base.Layout();
    }
}
