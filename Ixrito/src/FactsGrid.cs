using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// Two columns of a muted label and the fact beside it, variable-height rows
/// where a value holds more than one line.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ListView"/> and <see cref="TableView"/> cells are one line;
/// the detail facts are variable-height rows with a 104 px label column,
/// so a value that wraps grows its row.
/// </para>
/// </remarks>
public sealed class FactsGrid : Panel
{
    private readonly List<(TextBlock Label, TextBlock Value)> _rows = new();

    // The single-line row height.
    private const float RowHeight = 22;

    /// <summary>The label column's width — 104 px.</summary>
    public float LabelWidth { get; set; } = 104;

    /// <summary>The facts on display, in row order. Read-only.</summary>
    public IReadOnlyList<(string Label, string Value)> Facts { get; private set; } = System.Array.Empty<(string, string)>();

    /// <summary>Replaces the content with a fresh set of cells. Children
    /// clear before the rows are added.</summary>
    public void Show(IEnumerable<(string Label, string Value)> facts)
    {
        // Removes only the cells this grid made, so other children of the panel survive a refresh.
        foreach (var (label, value) in _rows)
        {
            Children.Remove(label);
            Children.Remove(value);
        }
        _rows.Clear();
        _measuredHeight = -1;
        // The source is read once; Facts and the cells come from that same snapshot, so a lazy
        // sequence is not enumerated twice.
        var snapshot = facts.ToArray();
        Facts = snapshot;
        foreach (var (labelText, valueText) in snapshot)
        {
            var label = new TextBlock { FontSize = 12.5f, Text = labelText, Color = Theme.Current.Color.TextMuted };
            var value = new TextBlock { FontSize = 12.5f, Text = valueText };
            _rows.Add((label, value));
            Children.Add(label);
            Children.Add(value);
        }
        Layout();
    }

    private float _measuredHeight = -1;

    /// <summary>The measured height from the last layout pass, or
    /// <c>RowHeight × row count</c> before the first measuring pass since the last Show.</summary>
    public float PreferredHeight => _measuredHeight >= 0 ? _measuredHeight : _rows.Count * RowHeight;

    private static float SingleLineHeight(TextBlock value) =>
        value.FontSize * Theme.Current.Typography.FontScale * value.LineSpacing;

    /// <inheritdoc />
    public override void Layout()
    {
        // With no room beyond the label column or no height, cells get empty rects and the last
        // measured height is kept.
        if (Bounds.Width <= LabelWidth || Bounds.Height <= 0)
        {
            // Not measured; children placed empty.
            foreach (var (label, value) in _rows)
            {
                label.Arrange(SKRect.Empty);
                value.Arrange(SKRect.Empty);
            }
            base.Layout();
            return;
        }

        var y = Bounds.Top;
        const float Gap = 0; // No inter-row spacing.
        var valueWidth = MathF.Max(0, Bounds.Width - LabelWidth);
        foreach (var (label, value) in _rows)
        {
            // Placed at one row height first so the value can wrap to the value column's width and
            // report the height it needs.
            value.Arrange(SKRect.Create(Bounds.Left + LabelWidth, y, valueWidth, RowHeight));
            value.Layout();
            // Extra lines add to the row on top of its single-line height, e.g. 12.5 px text with
            // scale 1 and spacing 1.2 gives 15 per line; two lines (30 high) make 22 + 30 − 15 =
            // 37.
            var height = MathF.Max(RowHeight, value.Bounds.Height + RowHeight - SingleLineHeight(value));
            // The label takes the full row height so it lines up with the value's rows.
            label.Arrange(SKRect.Create(Bounds.Left, y, LabelWidth, height));
            value.Arrange(SKRect.Create(Bounds.Left + LabelWidth, y, valueWidth, height));
            y += height + Gap;
        }
        _measuredHeight = y - Bounds.Top;
        base.Layout();
    }
}
