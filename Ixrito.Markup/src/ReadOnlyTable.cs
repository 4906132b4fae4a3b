/*
 * Lays out the table as a card wrapping a single grid. Show normalizes incoming rows and calls
 * Refresh, which rebuilds every cell from scratch: headers go in grid row 0 and body row i in grid
 * row i+1, each row RowHeight pixels tall. Layout then fixes the card's height to what the grid
 * requests.
 */
namespace Ixrito.Markup;

using SkiaSharp;

/// <summary>
/// A read-only data grid: a bold header row of column titles over rows of text cells, each column
/// taking an equal share of the width. Empty cells show "—".
/// </summary>
public sealed class ReadOnlyTable : Card
{
    public const float RowHeight = 30;

    public ReadOnlyTable(IReadOnlyList<string> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        // Copying the titles means later changes to the caller's list do not affect the table.
        Columns = [.. columns];
        Elevated = false;
        ShowBorder = true;
        Padding = 1;
        CornerRadius = 6;

        // Adds one star track per column.
        foreach (var _ in Columns)
        {
            _grid.Columns.Add(GridLength.Star(1));
        }

        Children.Add(_grid);
        // Builds the header row right away, so the table shows it before any Show call.
        Refresh();
    }

    /// <summary>The column titles, fixed at construction.</summary>
    public IReadOnlyList<string> Columns { get; }

    public IReadOnlyList<IReadOnlyList<string>> Rows => _rows;

    /// <summary>Replaces the body rows and redraws.</summary>
    public void Show(IEnumerable<IReadOnlyList<string>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        _rows.Clear();
        foreach (var row in rows)
        {
            // Pads or truncates each row to the column count. With columns A, B, C, the row ["x",
            // ""] becomes ["x", "—", "—"]; null cells also become "—", and extra cells are
            // dropped.
            _rows.Add([.. Columns.Select((_, column) => column < row.Count && row[column] is { Length: > 0 } text ? text : "—")]);
        }

        Refresh();
    }

    /// <summary>The text of a body cell (row and column zero-based), or null outside the grid.</summary>
    public string? CellText(int row, int column)
    {
        // Adds 1 to the row because the header occupies grid row 0. This is a linear search, and
        // it returns null when no cell matches.
        return _grid.Children.OfType<TableCell>().FirstOrDefault(c => c.GridRow == row + 1 && c.GridColumn == column)?.Text;
    }

    public override void Layout()
    {
        base.Layout();
        // Keeps the position and width but sets the height to the grid's requested height plus 2.
        SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, _grid.SizeRequest.Height + 2));
    }

    private void Refresh()
    {
        // Clears both children and row tracks, so the track count always matches the rebuilt rows.
        _grid.Children.Clear();
        _grid.Rows.Clear();
        _grid.Rows.Add(GridLength.Pixels(RowHeight));
        for (var column = 0; column < Columns.Count; column++)
        {
            _grid.Add(Cell(Columns[column], bold: true), row: 0, column: column, columnSpan: 1);
        }

        for (var row = 0; row < _rows.Count; row++)
        {
            _grid.Rows.Add(GridLength.Pixels(RowHeight));
            for (var column = 0; column < Columns.Count; column++)
            {
                // The index is in range because Show normalized every row to Columns.Count
                // entries.
                _grid.Add(Cell(_rows[row][column], bold: false), row: row + 1, column: column, columnSpan: 1);
            }
        }
    }

    private static TableCell Cell(string text, bool bold)
    {
        var cell = new TableCell { Text = text, FontSize = 11.5f, Bold = bold, AutoSize = false, VerticalAlignment = Alignment.Center, HorizontalAlignment = Alignment.Start };
        // Only the height is set, from Measure; width and position are left for the grid.
        cell.Bounds = SKRect.Create(0, 0, 0, cell.Measure().Height);

        return cell;
    }

    internal sealed class TableCell : Label
    {
        public override void Draw(SKCanvas canvas)
        {
            // Clipping to the cell keeps long text out of neighboring columns, and Save/Restore
            // stop the clip from affecting later drawing.
            canvas.Save();
            canvas.ClipRect(Bounds);
            base.Draw(canvas);
            canvas.Restore();
        }
    }

    private readonly Grid _grid = new() { AutoSize = true, RowSpacing = 0, ColumnSpacing = 20, PaddingHorizontal = 10 };
    private readonly List<IReadOnlyList<string>> _rows = [];
}
