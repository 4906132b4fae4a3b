using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Ixrito;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The rates list, drawn from <c>rates.view.json</c>: a searchable grid of rates with a detail
/// pane, bulk deletion, an editor request and a link to the tariffs beneath them.
/// </summary>
public sealed class RatesPage : Grid, ICollapseAware
{
  /// <summary>The ticket the editor still needs.</summary>
  public const string EditorItem = "AB#3481";

  /// <summary>Shown in place of the list when there is no store to read from.</summary>
  public const string NoStore = "No database is connected, so there are no rates to list.";

  /// <summary>Shown for a rate that has no rank.</summary>
  public const string NotRanked = "Not ranked — County, State and the fallback are matched through the postal reference (slice 3).";

  private readonly RateService _service;

  public RatesPage(RateService service)
  {
    _service = service;
    View = new MainView(DrayageContracts.View("rates.view.json"), new RateRecords());

    // Bulk deletion reuses DeleteAsync with no dialog, so each row goes through the same store
    // call and re-read as a single delete.
    Bulk = new BulkDelete(View, (row, ct) => DeleteAsync((RateRow)row, null, ct), task => Working?.Invoke(task));
    View.Frame.ActionInvoked += name =>
    {
      // An action is ignored when no row is selected.
      if (name == "delete" && Selected is { } forDelete) ConfirmDelete(forDelete);
      if (name == "edit" && Selected is { } forEdit) RequestEditor(forEdit.Rate);
    };
    // The primary button asks for an editor with null, which the shell reads as a new rate.
    View.Frame.PrimaryInvoked += () => RequestEditor(null);
    View.Frame.CommandInvoked += name =>
    {
      if (name == TariffsCommand) TariffsRequested?.Invoke();
    };

    RowSpacing = 0;
    ColumnSpacing = 0;
    Rows.Add(GridLength.Star(1));
    Columns.Add(GridLength.Star(1));
    Add(View, 0, 0);

    // Starts with an empty list so the empty message and the add button's state are set before the
    // first query returns.
    Show([]);
  }

  /// <summary>The command that opens the tariffs beneath this list.</summary>
  public static readonly string TariffsCommand = MainView.Slug("Tariffs…");

  public MainView View { get; }
  public BulkDelete Bulk { get; }
  public MainViewFrame Frame => View.Frame;
  public DataGrid Grid => View.List;
  public RateRow? Selected => View.Selected as RateRow;
  public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

  public float CollapseWidth { get => View.CollapseWidth; set => View.CollapseWidth = value; }

  /// <summary>A running task, raised for the window's busy indicator.</summary>
  public event Action<Task>? Working;

  /// <summary>
  /// The operator asked to add a rate (<c>null</c>) or to edit one — for the shell to show in the
  /// detail column.
  /// </summary>
  public event Action<Rate?>? EditorRequested;

  /// <summary>The operator asked for the tariffs.</summary>
  public event Action? TariffsRequested;

  /// <summary>Where UI work is marshalled; <c>null</c> stays on the current thread.</summary>
  public FrameDispatcher? Ui { get; set; }

  /// <summary>
  /// Re-read the rates, switch back to the UI dispatcher, then refresh the grid.
  /// </summary>
  public async Task RequeryAsync(CancellationToken ct = default)
  {
    // With no service the list is empty instead of failing. ConfigureAwait(false) may resume off
    // the UI thread, so the next line switches back before touching the grid.
    var rows = _service is null ? (IReadOnlyList<RateRow>)[] : await _service.ListAsync(ct).ConfigureAwait(false);
    await FrameSwitch.SwitchTo(Ui);
    Show(rows);
  }

  /// <summary>Put these rows on the page.</summary>
  public void Show(IReadOnlyList<RateRow> rows)
  {
    ArgumentNullException.ThrowIfNull(rows);

    // The empty message tells apart "no store" from "no rates yet".
    View.List.EmptyMessage = _service is null ? NoStore : "No rate in this segment yet.";
    View.Show([.. rows]);
    // Adding is disabled without a service, matching RequestEditor, which raises nothing then.
    if (View.Frame.PrimaryButton is { } add) add.IsEnabled = _service is not null;
  }

  /// <summary>Ask the shell to show the editor for a new rate, or for one being edited.</summary>
  public void RequestEditor(Rate? rate)
  {
    // Without a service no editor is requested, so neither add nor edit can reach the shell.
    if (_service is not null) EditorRequested?.Invoke(rate);
  }

  public override void Layout()
  {
    // The view fills the page's whole bounds before the base grid lays out its children.
    View.Arrange(Bounds);
    base.Layout();
  }

  // ------------------------------------------------------------------ deletion

  public Dialog? DeleteDialog { get; private set; }

  /// <summary>
  /// Ask before deleting a rate.
  /// </summary>
  public Dialog ConfirmDelete(RateRow row)
  {
    ArgumentNullException.ThrowIfNull(row);

    var dialog = new Dialog { Title = $"Delete {row.Rate.Id}?", TitleGlyph = ModuleShell.GlyphFor("delete"), Width = 420 };
    var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
    var delete = new Button { Text = "Delete", Variant = ButtonVariant.Primary, Glyph = ModuleShell.GlyphFor("delete") };
    cancel.Clicked += dialog.Close;
    // The dialog is closed by DeleteAsync only after the delete succeeds; if it throws, the dialog
    // stays open and the failed task still reaches Working.
    delete.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog));
    dialog.Buttons.Add(cancel);
    dialog.Buttons.Add(delete);
    DeleteDialog = dialog;
    // The dialog is only shown when the page is in a scene; DeleteDialog is cleared when it
    // closes, so it holds only an open dialog.
    Scene?.ShowDialog(dialog, () => DeleteDialog = null);
    return dialog;
  }

  /// <summary>Delete the rate, then close the dialog and re-read the list.</summary>
  public async Task DeleteAsync(RateRow row, Dialog? dialog = null, CancellationToken ct = default)
  {
    ArgumentNullException.ThrowIfNull(row);

    // Without a service nothing is deleted and the dialog is left as it is.
    if (_service is null) return;

    await _service.DeleteAsync(row.Rate.Id, ct).ConfigureAwait(false);
    // The delete may finish on a pool thread; closing the dialog and redrawing must happen on the
    // UI dispatcher.
    await FrameSwitch.SwitchTo(Ui);
    dialog?.Close();
    // The list is re-read from the store instead of dropping the row locally, so the grid shows
    // what was actually kept.
    await RequeryAsync(ct).ConfigureAwait(false);
  }

  // ------------------------------------------------------------------ reading & projection

  /// <summary>One cell of a row, named the way <c>rates.view.json</c> names it.</summary>
  public static string Cell(RateRow row, string key) => RateRecords.CellOf(row, key);

  /// <summary>
  /// What an operator reads against a rate's tariff: standard income or cost, customer income,
  /// or vendor cost.
  /// </summary>
  public static string Kind(Tariff? tariff)
    => tariff is null ? "—"
      : tariff.IsStandard ? "Standard " + Lower(tariff.Direction)
      : tariff.Direction == TariffDirection.Income ? "Customer income" : "Vendor cost";

  /// <summary>
  /// Any direction other than Income reads as cost.
  /// </summary>
  private static string Lower(TariffDirection d) => d == TariffDirection.Income ? "income" : "cost";

  /// <summary>
  /// A <see cref="RatePrice"/> as one readable line, so a row is complete in the list
  /// (<c>docs/04 UX.md</c> — "a list row is complete without a detail view").
  /// </summary>
  public static string Price(RatePrice p) => p.Basis switch
  {
    PriceBasis.Flat => p.Flat is { } f ? Money(f) + " flat" : "—",
    PriceBasis.ContainerScale => p.ScaleList.Count == 0
      ? "—"
      : string.Join(" · ", p.ScaleList.Select(s => $"{s.Equipment} {Money(s.Amount)}")),
    PriceBasis.PerMile => p.PerMile is { } rate
      ? $"{rate.ToString("0.00", CultureInfo.InvariantCulture)}/mi" + (p.Minimum is { } min ? $" · min {Money(min)}" : "")
      : "—",
    _ => "—",
  };

  /// <summary>An amount, with no decimals when it is whole and two otherwise.</summary>
  private static string Money(decimal amount) => amount.ToString(amount == decimal.Truncate(amount) ? "0" : "0.00", CultureInfo.InvariantCulture);

  /// <summary>The basis as the wire names it (<c>docs/schema/05-pricing.md</c>).</summary>
  public static string Basis(PriceBasis b) => b switch
  {
    PriceBasis.Flat => "Flat",
    PriceBasis.ContainerScale => "Container scale",
    _ => "Per mile",
  };

  /// <summary>
  /// What the view reads against the rates: cells, search, derived counts, detail pairs and the
  /// row summary.
  /// </summary>
  private sealed class RateRecords : IMainViewRecords
  {
    public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

    public string Cell(object row, string key) => CellOf((RateRow)row, key);

    /// <summary>
    /// Throws for an unknown key, so a misspelt key in the contract shows up at once rather than as
    /// a blank cell.
    /// </summary>
    public static string CellOf(RateRow r, string key)
    {
      ArgumentNullException.ThrowIfNull(r);

      var rate = r.Rate;
      return key switch
      {
        "id" => rate.Id,
        "svc" => RateService.Service(rate),
        "kind" => Kind(r.Tariff),
        "rank" => RateService.Rank(rate) is { } rank ? rank.ToString(CultureInfo.InvariantCulture) : "—",
        "party" => r.Party,
        "tariff" => r.Tariff is { } t ? $"{t.Id} · {(t.IsStandard ? "Standard" : r.Party)} · {t.Direction}" : rate.TariffId,
        "charge" => rate.ChargeCode,
        "origin" => r.OriginLabel,
        "dest" => r.DestinationLabel + (r.ReturnLabel.Length > 0 ? " · back to " + r.ReturnLabel : ""),
        "origin_*" => r.OriginLabel,
        "dest_*" => r.DestinationLabel,
        "return_*" => r.ReturnLabel.Length > 0 ? r.ReturnLabel
          : rate.Return is { Type: RateReturnType.None } ? "Its own leg"
          : "—",
        "basis" => Basis(rate.Price.Basis),
        "price" => Price(rate.Price),
        "from" => RecordDates.Of(rate.From),
        "tariff.dir" => r.Tariff?.Direction.ToString() ?? "—",
        "price.basis" => Basis(rate.Price.Basis),
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in rates.view.json."),
      };
    }

    public bool Matches(object row, string search)
    {
      var r = (RateRow)row;
      // A null or blank search matches every row; the term is trimmed first, so stray spaces don't
      // hide rows.
      var term = search?.Trim() ?? "";
      return term.Length == 0
          || r.Rate.Id.Contains(term, StringComparison.OrdinalIgnoreCase)
          || r.OriginLabel.Contains(term, StringComparison.OrdinalIgnoreCase)
          || r.DestinationLabel.Contains(term, StringComparison.OrdinalIgnoreCase)
          || r.Rate.ChargeCode.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    public string Derived(string token, IReadOnlyList<object> rows)
    {
      // The tariff count counts distinct tariff ids; three rates on two tariffs gives "2".
      var rates = rows.Cast<RateRow>().ToList();
      return token switch
      {
        "tariffs" => rates.Select(r => r.Rate.TariffId).Distinct(StringComparer.Ordinal).Count().ToString("N0", CultureInfo.InvariantCulture),
        "countInKind" => rates.Count.ToString("N0", CultureInfo.InvariantCulture),
        _ => "—",
      };
    }

    public string Pair(object row, MainViewPair pair)
    {
      var r = (RateRow)row;
      return pair.Label switch
      {
        "Kind" => Kind(r.Tariff),
        "Service" => RateService.EndKind(r.Rate.Origin) + " / " + RateService.EndKind(r.Rate.Destination),
        "Move" => RateService.MoveType(r.Rate),
        "Rank" => RateService.Rank(r.Rate) is { } rank ? rank.ToString(CultureInfo.InvariantCulture) + " · R-17" : RatesPage.NotRanked,
        "Price" => Price(r.Rate.Price),
        "Effective" => Date(r.Rate.From) + " → " + (r.Rate.To is { } to ? Date(to) : "open"),
        _ => pair.Key is null or "status" ? pair.Literal : SafeCell(r, pair.Key),
      };
    }

    private static string Date(DateOnly? d) => RecordDates.Of(d);

    /// <summary>A cell, or <c>null</c> when the key is not one this reader knows.</summary>
    private static string? SafeCell(RateRow r, string key)
    {
      // Only the unknown-key error is swallowed, so detail pairs naming a key outside the cell set
      // render empty instead of breaking the pane.
      try { return CellOf(r, key); } catch (ArgumentOutOfRangeException) { return null; }
    }

    public string Summary(object row)
    {
      var r = (RateRow)row;
      var basis = r.Tariff is null ? "no tariff" : r.Tariff.IsStandard ? "tenant standard" : r.Party;
      var note = r.Tariff?.Note is { Length: > 0 } n ? " · " + n : "";
      var rank = RateService.Rank(r.Rate) is { } k ? $", rank {k}" : "";
      // Without a return label the summary states the rate is one leg.
      var leg = r.ReturnLabel.Length > 0 ? ". Empty back to " + r.ReturnLabel : ". One leg — the driver is paid per leg";
      return $"{Kind(r.Tariff)} rate · {basis}{note}. {RateService.MoveType(r.Rate)}{rank}{leg}.";
    }

    public string Status(object row) => "Active";

    public string? Refusal(object row, MainViewAction action) => null;
  }
}
