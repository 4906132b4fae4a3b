using System;
using System.Collections.Generic;
using System.Linq;
using Ixrito.Reveal;
using SkiaSharp;

namespace Ixrito.Markup;

/// <summary>
/// A tick-list beside an amount box for each row, or beside "not priced": the shape of every
/// scale on the form.
/// </summary>
public sealed class ScaleTable : Card
{
  public const float RowHeight = 36f;
  public const float AmountWidth = 96f;

  public const string NotPricedText = "not priced";

  // Set while SetValue writes the rows, so the tick and amount handlers stay silent and
  // Changed is raised once at the end.
  private bool _quiet;

  private readonly Grid _grid = new()
  {
    AutoSize = true,
    RowSpacing = 0f,
    // Clear of the tick's own tick mark, which reads as wider than a box bound.
    ColumnSpacing = 10f,
    PaddingHorizontal = 10f,
  };

  private readonly List<Row> _rows = [];

  // Every row ever made, by name, so a row dropped by ShowRows keeps its tick and figure.
  private readonly Dictionary<string, Row> _kept = new(StringComparer.Ordinal);

  public ScaleTable(IEnumerable<string> rows)
  {
    ArgumentNullException.ThrowIfNull(rows);

    Elevated = false;
    ShowBorder = true;
    Padding = 1f;
    CornerRadius = 6f;

    _grid.Columns.Add(GridLength.Star());
    _grid.Columns.Add(GridLength.Pixels(AmountWidth));
    Children.Add(_grid);

    ShowRows(rows);
  }

  /// <summary>The rows, in the order offered; relabel with ShowRows.</summary>
  public IReadOnlyList<string> Rows => [.. _rows.Select(r => r.Name)];

  /// <summary>One entry per tick that is checked, in the order the rows were given.</summary>
  public IReadOnlyList<ScaleEntry> Value => [.. _rows.Where(r => r.Tick.IsChecked).Select(r => new ScaleEntry(r.Name, r.Amount.Text.Trim()))];

  /// <summary>Raised when a tick changes or a ticked row's amount is edited, once after SetValue,
  /// and when ShowRows changes the value.</summary>
  public event Action? Changed;

  // Exposed so a form's derived-save check can watch a tick.
  public CheckBox? Tick(string row) => _rows.FirstOrDefault(r => r.Name == row)?.Tick;

  public TextBox? Amount(string row) => _rows.FirstOrDefault(r => r.Name == row)?.Amount;

  /// <summary>What a page reads a row as: its amount when ticked, otherwise "not priced";
  /// null for a row the table does not have.</summary>
  public string? Reads(string row)
  {
    var r = _rows.FirstOrDefault(r => r.Name == row);

    // Unlike Value, this returns the amount text untrimmed.
    return r is null ? null : (r.Tick.IsChecked ? r.Amount.Text : NotPricedText);
  }

  /// <summary>Make the table show these rows, keeping anything already keyed in.</summary>
  public void ShowRows(IEnumerable<string> rows)
  {
    ArgumentNullException.ThrowIfNull(rows);

    // Taken before the rows are cleared, so the check below compares the old reading with the new
    // one. ScaleEntry is a record, so entries match by row name and amount.
    var before = Value;
    _grid.Children.Clear();
    _grid.Rows.Clear();

    // Figures keyed in survive the table moving on and coming back; a new name gets an
    // unticked "not priced" row.
    _rows.Clear();

    // Duplicate names collapse to the first, so each name owns exactly one grid row.
    foreach (var name in rows.Distinct(StringComparer.Ordinal))
    {
      var row = _kept.GetValueOrDefault(name) ?? NewRow(name);

      _grid.Rows.Add(GridLength.Pixels(RowHeight));

      // Read before the Add below, so this is the index of the grid row just added.
      var r = _rows.Count;

      _grid.Add(row.Tick, r, 0);
      _grid.Add(row.Amount, r, 1);
      // Amount and NotPriced share the same cell. Show keeps exactly one of them visible.
      _grid.Add(row.NotPriced, r, 1);

      _rows.Add(row);
    }

    // A relabel that changes a ticked row's figure is an edit a form's save rule hears; one
    // that changes nothing is not.
    if (!before.SequenceEqual(Value))
    {
      Changed?.Invoke();
    }
  }

  public void SetValue(IEnumerable<ScaleEntry> entries)
  {
    ArgumentNullException.ThrowIfNull(entries);

    // When a row is named twice, the last entry's amount wins. Entries for rows the table lacks
    // are ignored.
    var ticked = entries.GroupBy(e => e.Row, StringComparer.Ordinal)
      .ToDictionary(g => g.Key, g => g.Last().Amount, StringComparer.Ordinal);

    _quiet = true;

    try
    {
      // Every row is set, used or not, so a blank field reads off as not entered rather than
      // as whatever figure was last on that row.
      foreach (var row in _rows)
      {
        var used = ticked.TryGetValue(row.Name, out var amount);

        row.Tick.IsChecked = used;
        // A null amount is written as an empty field.
        row.Amount.Text = used ? amount ?? "" : "";

        Show(row);
      }
    }
    finally
    {
      // Cleared in finally, so a throwing setter cannot leave the table silent for good.
      _quiet = false;
    }

    // Raised even when the entries match what was already shown.
    Changed?.Invoke();
  }

  private Row NewRow(string name)
  {
    var tick = new CheckBox
    {
      Text = name,
      FontSize = 12.5f,
      VerticalAlignment = Alignment.Center,
      HorizontalAlignment = Alignment.Start,
      Bounds = SKRect.Create(0, 0, 0, RowHeight - 8f),
    };

    var amount = new TextBox
    {
      Placeholder = "—",
      VerticalAlignment = Alignment.Center,
      Bounds = SKRect.Create(0, 0, AmountWidth, RowHeight - 8f),
    };

    var notPriced = new Label
    {
      Text = NotPricedText,
      FontSize = 11.5f,
      IsEnabled = false,
      AutoSize = true,
      VerticalAlignment = Alignment.Center,
      HorizontalAlignment = Alignment.End,
    };

    var row = new Row(name, tick, amount, notPriced);
    _kept[name] = row;

    tick.CheckedChanged += _ =>
    {
      Show(row);
      Raise();
    };

    amount.TextChanged += _ =>
    {
      // An amount kept against an unticked tick is not a reading; a page ignores it.
      if (row.Tick.IsChecked)
      {
        Raise();
      }
    };

    Show(row);
    return row;
  }

  private static void Show(Row row)
  {
    row.Amount.IsVisible = row.Tick.IsChecked;
    row.NotPriced.IsVisible = !row.Tick.IsChecked;
  }

  private void Raise()
  {
    if (!_quiet)
    {
      Changed?.Invoke();
    }
  }

  public override void Layout()
  {
    base.Layout();
    // The height follows the grid plus Padding on both sides. With Padding 1, that adds 2 to the
    // grid's requested height.
    SelfSize(SKRect.Create(Bounds.Left, Bounds.Top, Bounds.Width, _grid.SizeRequest.Height + (Padding * 2)));
  }

  private sealed record Row(string Name, CheckBox Tick, TextBox Amount, Label NotPriced);
}

/// <summary>One ticked row and the figure keyed against it.</summary>
public sealed record ScaleEntry(string Row, string Amount);
