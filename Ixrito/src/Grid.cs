using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

// The two-dimensional companion to StackPanel: a child names a cell (column, row) and the
// panel places it there, so a region's layout is declared rather than computed. Star tracks
// share what fixed and automatic tracks leave over. Automatic tracks are measured from a
// child's requested size rather than its Bounds, because reading an element's Bounds before
// it has been arranged yields its old bounds.
public class Grid : Panel
{
    [Description("Column widths; empty means one star column.")]
    public List<GridLength> Columns { get; } = new();
    [Description("Row heights; empty means one star row.")]
    public List<GridLength> Rows { get; } = new();
    [Description("Gap between columns.")]
    public float ColumnSpacing { get; set; } = 8;
    [Description("Gap between rows.")]
    public float RowSpacing { get; set; } = 8;

    public override ChildLayoutStyle ChildLayout => ChildLayoutStyle.Cells;

    [Description("Inset between the grid's edge and its tracks, all sides — the same shape as StackPanel's. A skeleton region (header, filter band) uses it for the design rule's 16.")]
    public float Padding { get; set; }
    [Description("Top inset when it differs from Padding. Null uses Padding.")]
    public float? PaddingTop { get; set; }
    [Description("Left/right inset when it differs from Padding. Null uses Padding.")]
    public float? PaddingHorizontal { get; set; }
    [Description("Bottom inset when it differs from Padding. Null uses Padding. The main view's list region says 16 below as well as above, so its rows stop short of the foot strip.")]
    public float? PaddingBottom { get; set; }
    float TopPad => PaddingTop ?? Padding;
    float SidePad => PaddingHorizontal ?? Padding;
    float BottomPad => PaddingBottom ?? Padding;

    // Attach a child to a cell; spans are at least one track.
    public void Add(UiElement child, int row, int column, int rowSpan = 1, int columnSpan = 1)
    {
        child.GridRow = row;
        child.GridColumn = column;
        child.GridRowSpan = Math.Max(1, rowSpan);
        child.GridColumnSpan = Math.Max(1, columnSpan);
        if (!Children.Contains(child)) Children.Add(child);
    }

    // Editing operations: inserting a track shifts the children at or after it.
    public void InsertColumn(int index, GridLength track)
    {
        // An out-of-range index is clamped, so inserting past the end appends a track.
        index = Math.Clamp(index, 0, Columns.Count);
        Columns.Insert(index, track);
        // Children in the track at the index move with it, so a new track always opens in front of
        // the existing content.
        foreach (var c in Children) if (c.GridColumn >= index) c.GridColumn++;
    }

    public void InsertRow(int index, GridLength track)
    {
        index = Math.Clamp(index, 0, Rows.Count);
        Rows.Insert(index, track);
        foreach (var c in Children) if (c.GridRow >= index) c.GridRow++;
    }

    // Removing a track must move its occupants somewhere rather than strand them outside the
    // grid: a child is shifted towards the removed track, and any span that no longer fits is
    // shortened. A grid is never left without tracks.
    public void RemoveColumnAt(int index)
    {
        // The last remaining track is never removed, because that would leave Columns empty, which
        // reads as one star column and silently changes the layout.
        if (index < 0 || index >= Columns.Count || Columns.Count <= 1) return;
        Columns.RemoveAt(index);
        ClampColumns(index);
    }

    public void RemoveRowAt(int index)
    {
        if (index < 0 || index >= Rows.Count || Rows.Count <= 1) return;
        Rows.RemoveAt(index);
        ClampRows(index);
    }

    void ClampColumns(int removed)
    {
        int count = Columns.Count;
        foreach (var c in Children)
        {
            // The shift happens before the range check, so a child in the removed track stays at
            // that index and takes the next track, or falls back to the last track when the
            // removed one was last.
            if (c.GridColumn < removed && c.GridColumn + c.GridColumnSpan > removed) c.GridColumnSpan--;
            if (c.GridColumn > removed) c.GridColumn--;
            if (c.GridColumn >= count) c.GridColumn = Math.Max(0, count - 1);
            // The span is clamped after the start is settled, so it never reaches past the
            // remaining tracks and is always at least 1. For example, a start of 2 with a span of
            // 3 in 4 tracks is cut to 2.
            c.GridColumnSpan = Math.Clamp(c.GridColumnSpan, 1, count - c.GridColumn);
        }
    }

    void ClampRows(int removed)
    {
        int count = Rows.Count;
        foreach (var c in Children)
        {
            if (c.GridRow < removed && c.GridRow + c.GridRowSpan > removed) c.GridRowSpan--;
            if (c.GridRow > removed) c.GridRow--;
            if (c.GridRow >= count) c.GridRow = Math.Max(0, count - 1);
            c.GridRowSpan = Math.Clamp(c.GridRowSpan, 1, count - c.GridRow);
        }
    }

    [Description("Size to the content rather than the slot, on any axis whose tracks are all pixel or auto. Off by default.")]
    public bool AutoSize { get; set; }

    // The total a set of resolved tracks occupies, including the spacing between them.
    static float Extent(float[] sizes, float spacing)
    {
        if (sizes.Length == 0) return 0;
        // Spacing is counted only between tracks. For example, three tracks of 100 with a spacing
        // of 8 span 316.
        var total = spacing * (sizes.Length - 1);
        foreach (var s in sizes) total += s;
        return total;
    }

    public override void Layout()
    {
        var cols = ResolvedColumnSizes();
        var rows = ResolvedRowSizes();
        var xs = Offsets(cols, Bounds.Left + SidePad, ColumnSpacing);
        var ys = Offsets(rows, Bounds.Top + TopPad, RowSpacing);
        foreach (UiElement c in Children)
        {
            // Cells and spans are clamped again here, so a child whose indices point past the
            // tracks is still placed in the last cell instead of being lost.
            int col = Math.Clamp(c.GridColumn, 0, cols.Length - 1);
            int row = Math.Clamp(c.GridRow, 0, rows.Length - 1);
            int col2 = Math.Clamp(col + c.GridColumnSpan - 1, col, cols.Length - 1);
            int row2 = Math.Clamp(row + c.GridRowSpan - 1, row, rows.Length - 1);
            float left = xs[col], top = ys[row];
            // A span's far edge is the end of its last track, so the spacing between spanned
            // tracks is covered by the child.
            float right = xs[col2] + cols[col2];
            float bottom = ys[row2] + rows[row2];
            c.Arrange(new SKRect(left, top, right, bottom));
        }
        // The base pass runs after the children have their new rectangles, so it sees this
        // arrangement rather than the previous one.
        base.Layout();

        // Size to the content. A star track has no content to be measured by; it resolves to
        // the space it was given, so an axis with one keeps that size.
        if (AutoSize && Children.Count > 0)
        {
            // The tracks are resolved again instead of reusing cols and rows, because the auto
            // sizes come from requested sizes rather than Bounds. Star tracks still resolve
            // against the current Bounds, which is why an axis with a star keeps its size.
            var width = Extent(ResolvedColumnSizes(), ColumnSpacing) + SidePad * 2;
            var height = Extent(ResolvedRowSizes(), RowSpacing) + TopPad + BottomPad;
            SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, width, height));
        }
    }

    // Track sizes for the present size: fixed tracks keep their value, auto tracks measure
    // their content (a child's requested size), and star tracks split what is left in
    // proportion to their value.
    public float[] ResolvedColumnSizes() =>
        ResolveTracks(Columns, Bounds.Width - SidePad * 2, ColumnSpacing, MeasureAuto(Columns, isColumn: true));
    public float[] ResolvedRowSizes() =>
        ResolveTracks(Rows, Bounds.Height - TopPad - BottomPad, RowSpacing, MeasureAuto(Rows, isColumn: false));

    // The largest content among a region's auto tracks. Only children spanning one track are
    // considered, so a banner's title need not widen the columns under it; an element that
    // requests no size contributes 0 and the track falls back to its minimum.
    float[] MeasureAuto(List<GridLength> tracks, bool isColumn)
    {
        var sizes = new float[tracks.Count];
        for (int i = 0; i < tracks.Count; i++)
        {
            if (tracks[i].Type != GridUnitType.Auto) continue;
            float max = 0;
            foreach (UiElement c in Children)
            {
                int idx = isColumn ? c.GridColumn : c.GridRow;
                int span = isColumn ? c.GridColumnSpan : c.GridRowSpan;
                // Spanning children are skipped even when they start in this track.
                if (idx != i || span > 1) continue;
                max = Math.Max(max, isColumn ? c.SizeRequest.Width : c.SizeRequest.Height);
            }
            sizes[i] = max;
        }
        return sizes;
    }

    // Sizes tracks along one axis. Fixed and auto tracks take their own value; star tracks
    // share the space fixed and auto tracks leave over, in proportion to their value (so 1*
    // and 2* split it 1:2). A track that would resolve past its bounds is clamped and its
    // share is returned to the remaining star tracks, so sizing is not order-dependent.
    public static float[] ResolveTracks(List<GridLength> tracks, float total, float spacing, float[]? auto = null)
    {
        // With no tracks the whole span is one track, so Columns or Rows left empty behave as a
        // single star track filling the padded area.
        if (tracks.Count == 0) return new[] { total };
        float available = total - spacing * (tracks.Count - 1);
        var sizes = new float[tracks.Count];
        var fixedSize = new bool[tracks.Count];

        for (int i = 0; i < tracks.Count; i++)
        {
            if (tracks[i].Type == GridUnitType.Pixel)
            {
                // Pixel tracks are still limited by the track's own bounds, so a minimum or
                // maximum beats the stated value.
                sizes[i] = tracks[i].ClampSize(tracks[i].Value);
                fixedSize[i] = true;
            }
            else if (tracks[i].Type == GridUnitType.Auto)
            {
                sizes[i] = tracks[i].ClampSize(auto != null ? auto[i] : 0);
                fixedSize[i] = true;
            }
        }

        // Each pass can only freeze more star tracks, so at most Count + 1 passes are needed; a
        // pass that clamps nothing ends the loop early.
        for (int pass = 0; pass <= tracks.Count; pass++)
        {
            float used = 0, starTotal = 0;
            for (int i = 0; i < tracks.Count; i++)
            {
                if (fixedSize[i]) used += sizes[i];
                else if (tracks[i].Type == GridUnitType.Star) starTotal += tracks[i].Value;
            }
            // Leftover space below zero is treated as zero, so star tracks shrink to their minimum
            // rather than going negative when fixed and auto tracks overflow. For example, 300
            // available with 100 used and stars 1* and 3* gives 50 per star, so 50 and 150.
            float perStar = starTotal > 0 ? Math.Max(0, available - used) / starTotal : 0;
            bool changed = false;
            for (int i = 0; i < tracks.Count; i++)
            {
                if (fixedSize[i] || tracks[i].Type != GridUnitType.Star) continue;
                float proposed = tracks[i].Value * perStar;
                float clamped = tracks[i].ClampSize(proposed);
                sizes[i] = clamped;
                // A clamped star track is frozen at its bound, and the next pass divides what
                // remains among the unfrozen stars only. The 0.01 tolerance stops float rounding
                // from counting as a clamp.
                if (Math.Abs(clamped - proposed) > 0.01f) { fixedSize[i] = true; changed = true; }
            }
            if (!changed) break;
        }
        return sizes;
    }

    // Cumulative start positions for a set of resolved sizes, starting at `start`.
    public static float[] Offsets(float[] sizes, float start, float spacing)
    {
        var o = new float[sizes.Length];
        float p = start;
        for (int i = 0; i < sizes.Length; i++) { o[i] = p; p += sizes[i] + spacing; }
        return o;
    }
}
