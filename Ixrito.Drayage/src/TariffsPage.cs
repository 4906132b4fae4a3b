using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// The tariffs beneath Rates, drawn from <c>tariffs.view.json</c>: each tariff with its party, its
/// direction and the rate lines priced on it. New opens the tariff editor on nothing, Edit on the
/// selected tariff; New rate raises a rate bound to the selected tariff; Delete removes a tariff
/// nothing is priced on, and otherwise shows the service's refusal.
/// </summary>
public sealed class TariffsPage : Grid, ICollapseAware
{
    /// <summary>The blade action that adds a rate to the selected tariff.</summary>
    public const string NewRateCommand = "new-rate";

    /// <summary>Shown in place of the list when there is no store to read from.</summary>
    public const string NoStore = "No database is connected, so there are no tariffs to list.";

    private readonly TariffService _service;

    public TariffsPage(TariffService service)
    {
        _service = service;
        View = new MainView(DrayageContracts.View(DrayageContracts.TariffView), new TariffRecords());
        View.Frame.ActionInvoked += name =>
        {
            // An action is ignored when no row is selected.
            if (Selected is not { } row) return;
            switch (name)
            {
                case "edit":
                    RequestEditor(row.Tariff);
                    break;
                case NewRateCommand:
                    if (_service is not null) NewRateRequested?.Invoke(row.Tariff);
                    break;
                case "delete":
                    ConfirmDelete(row);
                    break;
            }
        };
        // The primary button asks for an editor with null, which the shell reads as a new tariff.
        View.Frame.PrimaryInvoked += () => RequestEditor(null);

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(View, 0, 0);

        Show([]);
    }

    public MainView View { get; }
    public MainViewFrame Frame => View.Frame;
    public DataGrid Grid => View.List;
    public TariffRow? Selected => View.Selected as TariffRow;
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    public float CollapseWidth { get => View.CollapseWidth; set => View.CollapseWidth = value; }

    /// <summary>Where UI work is marshalled; <c>null</c> stays on the current thread.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>A running task, raised for the window's busy indicator.</summary>
    public event Action<Task>? Working;

    /// <summary>The operator asked to add a tariff (<c>null</c>) or to edit one.</summary>
    public event Action<Tariff?>? EditorRequested;

    /// <summary>The operator asked for a new rate on this tariff.</summary>
    public event Action<Tariff>? NewRateRequested;

    /// <summary>The delete prompt while it is shown, else null.</summary>
    public Dialog? DeleteDialog { get; private set; }

    /// <summary>Re-read the tariffs, switch back to the UI dispatcher, then refresh the grid.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        var rows = _service is null ? (IReadOnlyList<TariffRow>)[] : await _service.ListAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    /// <summary>Put these rows on the page.</summary>
    public void Show(IReadOnlyList<TariffRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        View.List.EmptyMessage = _service is null ? NoStore : "No tariff yet.";
        View.Show([.. rows]);
        if (View.Frame.PrimaryButton is { } add) add.IsEnabled = _service is not null;
    }

    /// <summary>Ask the shell to show the editor for a new tariff, or for one being edited.</summary>
    public void RequestEditor(Tariff? tariff)
    {
        if (_service is not null) EditorRequested?.Invoke(tariff);
    }

    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>Asks before deleting a tariff.</summary>
    public Dialog ConfirmDelete(TariffRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var dialog = new Dialog { Title = $"Delete {row.Tariff.Id}?", TitleGlyph = ModuleShell.GlyphFor("delete"), Width = 420 };
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        var delete = new Button { Text = "Delete", Variant = ButtonVariant.Primary, Glyph = ModuleShell.GlyphFor("delete") };
        cancel.Clicked += dialog.Close;
        delete.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog));
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(delete);
        DeleteDialog = dialog;
        Scene?.ShowDialog(dialog, () => DeleteDialog = null);
        return dialog;
    }

    /// <summary>
    /// Deletes the tariff, closes the dialog and re-reads the list; a tariff with rates on it is
    /// refused, and the refusal is shown on the page.
    /// </summary>
    public async Task DeleteAsync(TariffRow row, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_service is null) return;
        var refusal = await _service.DeleteAsync(row.Tariff.Id, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        dialog?.Close();
        View.Frame.ShowRuleNote(refusal);
        if (refusal is null) await RequeryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>One cell of a row, named the way <c>tariffs.view.json</c> names it.</summary>
    public static string Cell(TariffRow row, string key) => TariffRecords.CellOf(row, key);

    private sealed class TariffRecords : IMainViewRecords
    {
        public string Cell(object row, string key) => CellOf((TariffRow)row, key);

        /// <summary>Throws for an unknown key, so a misspelt key in the contract shows up at once.</summary>
        public static string CellOf(TariffRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var t = r.Tariff;
            return key switch
            {
                "id" => t.Id,
                "kind" => RatesPage.Kind(t),
                "party" => r.Party,
                "dir" => t.Direction.ToString(),
                "market" => t.Market.Length == 0 ? "—" : t.Market,
                "from" => RecordDates.Of(t.From),
                "to" => t.To is { } to ? RecordDates.Of(to) : "open",
                "status" => t.Status.ToString(),
                "rates" => r.Rates.ToString(CultureInfo.InvariantCulture),
                "note" => t.Note.Length == 0 ? "—" : t.Note,
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in tariffs.view.json."),
            };
        }

        public bool Matches(object row, string search)
        {
            var r = (TariffRow)row;
            var term = search?.Trim() ?? "";
            return term.Length == 0
                || r.Tariff.Id.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.Party.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.Tariff.Market.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.Tariff.Note.Contains(term, StringComparison.OrdinalIgnoreCase);
        }

        public string Derived(string token, IReadOnlyList<object> rows)
        {
            var tariffs = rows.Cast<TariffRow>().ToList();
            return token switch
            {
                "active" => tariffs.Count(r => r.Tariff.Status == TariffStatus.Active).ToString("N0", CultureInfo.InvariantCulture),
                "rates" => tariffs.Sum(r => r.Rates).ToString("N0", CultureInfo.InvariantCulture),
                _ => "—",
            };
        }

        public string Summary(object row)
        {
            var r = (TariffRow)row;
            var t = r.Tariff;
            var market = t.Market.Length > 0 ? " for " + t.Market : "";
            var range = RecordDates.Of(t.From) + " → " + (t.To is { } to ? RecordDates.Of(to) : "open");
            return $"{RatesPage.Kind(t)} tariff{market}, {t.Status.ToString().ToLowerInvariant()}, {range}. {r.Rates} rates on it.";
        }

        public string Status(object row) => ((TariffRow)row).Tariff.Status.ToString();

        public string? Refusal(object row, MainViewAction action) => action.Name switch
        {
            "delete" when ((TariffRow)row).Rates > 0 => TariffService.RatesOnIt(((TariffRow)row).Rates),
            _ => null,
        };
    }
}
