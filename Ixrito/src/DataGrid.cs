/*
 * Plain settings types for a data grid: how each column shows, sorts, sizes and hides, a
 * per-column text filter, and a snapshot of sort and column layout. Columns are keyed by their
 * string Id; DataGridFilter.ColumnId, DataGridState.SortColumnId and DataGridColumnState.Id all
 * refer back to that key rather than holding column objects. The Description attributes carry the
 * behaviour each setting is meant to drive.
 */
using System.ComponentModel;
using SkiaSharp;

namespace Ixrito;

public sealed class DataGridColumn
{
    /// <summary>
    /// Geometry of the status dot: an 8 px diameter, the size the Dot property's description names,
    /// and a 6 px gap constant beside it.
    /// </summary>
    public const float DotSize = 8f;
    public const float DotGap = 6f;

    /// <summary>
    /// Declared required and init-only, so each column must get an Id when it is created and the Id
    /// cannot change afterwards; the filter and the saved state depend on it staying fixed.
    /// </summary>
    [Description("Stable identity used by sorting and DataGridState; required, never shown in UI.")]
    public required string Id { get; init; }

    [Description("Fast path: maps an item to the cell's display text.")]
    public Func<object, string>? ValueSelector { get; set; }

    [Description("Sort comparer over items; null falls back to ordinal-ignore-case compare of ValueSelector output.")]
    public IComparer<object>? Comparer { get; set; }

    [Description("Optional template cell (recycled with the row); null uses the ValueSelector text fast path.")]
    public ItemTemplate? CellTemplate { get; set; }

    [Description("Text alignment of the fast-path cell.")]
    public SKTextAlign TextAlign { get; set; }

    [Description("Draw the fast-path cell in the monospace face (identifiers, codes, amounts). Off by default.")]
    public bool Mono { get; set; }

    [Description("The cell's status tone per item (null for none): colours the dot when Dot is on, else the text, from the theme's status tokens.")]
    public Func<object, StatusTone?>? ToneSelector { get; set; }

    [Description("Draw the cell's tone as an 8 px dot before the text (a status column) instead of colouring the text.")]
    public bool Dot { get; set; }

    [Description("Header caption.")]
    public string Header { get; set; } = "";

    /// <summary>
    /// The default Star(1) gives every column that leaves Width unset an equal share.
    /// </summary>
    [Description("Pixel or Star width (Grid's track model). Drag-resizing converts this column to Pixel.")]
    public GridLength Width { get; set; } = GridLength.Star(1f);

    /// <summary>
    /// Defaults to 60 px when no other value is set.
    /// </summary>
    [Description("Lower clamp for drag-resize and star resolution.")]
    public float MinWidth { get; set; } = 60f;

    [Description("Hidden columns take no space; toggled via the header context menu.")]
    public bool Visible { get; set; } = true;

    [Description("False makes header clicks inert for this column.")]
    public bool CanSort { get; set; } = true;

    [Description("False hides this column's filter funnel (grid-level CanFilter must also be on).")]
    public bool CanFilter { get; set; } = true;

    [Description("False removes this column from the show/hide menu.")]
    public bool CanHide { get; set; } = true;
}

public sealed class DataGridFilter
{
    [Description("Id of the filtered column.")]
    public required string ColumnId { get; init; }

    [Description("How the cell text is matched against Text.")]
    public FilterOperator Operator { get; set; }

    [Description("The match text; empty removes the filter.")]
    public string Text { get; set; } = "";
}

/// <summary>
/// One column's saved layout: Width and WidthUnit store a GridLength as a plain number plus its
/// unit. Unlike DataGridColumn, its Id is neither required nor init-only and defaults to empty.
/// </summary>
public sealed class DataGridColumnState
{
    public float Width { get; set; }

    public GridUnitType WidthUnit { get; set; }

    public string Id { get; set; } = "";

    public bool Visible { get; set; } = true;
}

public sealed class DataGridState
{
    [Description("Id of the sorted column, or null for source order.")]
    public string? SortColumnId { get; set; }

    [Description("Direction of the persisted sort.")]
    public SortDirection SortDirection { get; set; }

    /// <summary>
    /// Starts as an empty list, so a fresh state carries no per-column layout.
    /// </summary>
    [Description("Per-column layout, matched by column Id (unknown ids are ignored on apply).")]
    public List<DataGridColumnState> Columns { get; set; } = [];
}
