namespace Ixrito.Markup;

/// <summary>
/// The entity main form's measured grid (design/patterns/entity-main-form.md,
/// ADR-0068 Stage 4, PR-0069-18). The column width, gap and column count are DECLARED
/// on the pattern's grid (PR-0069-21) and read here, so the body's measurements cannot
/// drift from what the grid declares.<list type="bullet">
/// <item><term>Column</term><description>the shared tile width; the track width of
/// <c>n</c> columns is <c>n × Column + (n − 1) × Gap</c>.</description></item>
/// </list>
/// </summary>
public static class RecordFormGrid
{
    public static float Column => Grid.Value.Column;
    public static float Gap => Grid.Value.Gap;
    public static int MaxColumns => Grid.Value.Max;

    /// <summary>The paddings between a track and the window (PR-0069-21): an N-column
    /// track set is only honest when the window clears N track totals PLUS the pane
    /// paddings, or tracks compress BELOW their minimums and the grid SCROLLS
    /// sideways (AK-951).</summary>
    public const float FramePadding = 12f;
    public const float FrameBorder = 1f;
    public const float PageInset = 16f;

    /// <summary>The field area of a single column.</summary>
    public static float FieldArea => FieldAreaSpanning(1);

    /// <summary>The track width of <paramref name="columns"/> columns, clamped to
    /// one through <see cref="MaxColumns"/>.</summary>
    public static float SpanWidth(int columns)
    {
        var span = Math.Clamp(columns, 1, MaxColumns);
        // With column 300 and gap 16, three columns take 3 × 300 + 2 × 16 = 932.
        return span * Column + (span - 1) * Gap;
    }

    /// <summary>The field area inside a tile spanning <paramref name="columns"/> columns:
    /// its track width less the frame's padding and border on both sides.</summary>
    public static float FieldAreaSpanning(int columns) => SpanWidth(columns) - 2 * (FramePadding + FrameBorder);

    /// <summary>The content width needed for <paramref name="columns"/> columns: their
    /// track width plus the page inset on both sides.</summary>
    public static float Gate(int columns) => SpanWidth(columns) + 2 * PageInset;

    /// <summary>Columns the window grants (the declared constants' arithmetic):
    /// <paramref name="containerWidth"/> is the content width the panes laid out
    /// at (AK-506). A narrow window gets one column, never fewer.</summary>
    public static int ColumnsFor(float containerWidth)
    {
        // The widest count that fits is returned by trying from MaxColumns downward; with the
        // figures above a width of 963 gets two columns, not three.
        for (var columns = MaxColumns; columns > 1; columns--)
            if (containerWidth >= Gate(columns)) return columns;
        return 1;
    }

    /// <summary>The column-width rule read from the pattern (DESIGN.md §30.2, PR-0069-21):
    /// the fixed columns' common width, the grid's gap and the number of fixed columns.
    /// Throws when the pattern declares no fixed column or fixed columns of different
    /// widths (trustee audit, P1).</summary>
    private static (float Column, float Gap, int Max) Read()
    {
        var document = PatternLibrary.LoadPattern("entity-main-form");
        var grid = document.Grid;
        // The column rule rests on the pattern's pixel-sized columns only; other columns count
        // neither toward the width nor toward MaxColumns.
        var fixedColumns = PatternRules.Columns(document).Where(t => t.Type == GridUnitType.Pixel).ToList();
        if (fixedColumns.Count == 0)
            throw new InvalidOperationException("entity-main-form states no fixed section column.");
        if (fixedColumns.Any(t => t.Value != fixedColumns[0].Value))
            throw new InvalidOperationException(
                $"entity-main-form's section columns disagree ({string.Join(", ", fixedColumns.Select(t => t.Value))}); a record's column is one number.");
        return (fixedColumns[0].Value, grid.Gap, fixedColumns.Count);
    }

    /// <summary>
    /// The pattern is read on first use only, and a throw from Read is cached by Lazy and rethrown
    /// on every later access.
    /// </summary>
    private static readonly Lazy<(float Column, float Gap, int Max)> Grid = new(Read);
}
