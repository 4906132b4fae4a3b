using Ixrito.Drayage.Application;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Drayage;

/// <summary>
/// Route &gt; Lanes: a <see cref="MainView"/> over lanes.view.json. Edit and Delete
/// act on the selected row, and New sits on the command bar. The rows come from
/// <see cref="LaneService.ListAsync"/>. <see cref="NoStore"/> is the empty message
/// when no store is connected.
/// </summary>
public sealed class LanesPage : Grid, ICollapseAware
{
    /// <summary>
    /// The name of the Add rate action in lanes.view.json.
    /// </summary>
    public const string AddRateCommand = "action-1";

    /// <summary>
    /// The empty-list message when no store is connected.
    /// </summary>
    public const string NoStore = "No database is connected, so there are no lanes to list.";

    /// <summary>
    /// The refusal for Add rate on a lane that an active rate already prices.
    /// </summary>
    public const string RateEditorNotBuilt = "A rate is added on Rates with New rate. Opening the rate editor from a lane is not drawn yet (AB#3223).";

    readonly LaneService _service;

    public LanesPage(LaneService service)
    {
        _service = service;
        // The view and its records object are built once per page.
        View = new MainView(DrayageContracts.View("lanes.view.json"), new LaneRecords());
        // Bulk delete calls DeleteAsync with no dialog, so each row is removed and the list is
        // queried again.
        Bulk = new BulkDelete(View, (row, ct) => DeleteAsync((LaneRow)row, null, ct),
            task => Working?.Invoke(task));
        View.Frame.ActionInvoked += name =>
        {
            switch (name)
            {
                // Delete and Edit do nothing when no row is selected.
                case "delete" when Selected is { } row:
                    ConfirmDelete(row);
                    break;
                case "edit" when Selected is { } row:
                    RequestEditor(row.Lane);
                    break;
            }
        };
        // The primary button is New, which opens the editor on no lane.
        View.Frame.PrimaryInvoked += () => RequestEditor(null);

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(View, 0, 0);

        // The table starts empty until RequeryAsync fills it.
        Show([]);
    }

    public MainView View { get; }
    public BulkDelete Bulk { get; }

    public FrameDispatcher? Ui { get; set; }

    public float CollapseWidth { get => View.CollapseWidth; set => View.CollapseWidth = value; }

    public event Action<Task>? Working;

    /// <summary>
    /// Raised with the lane the caller picked to edit, or with null to create one. The
    /// shell builds the editor page, fills it, and swaps it in as the workspace.
    /// </summary>
    public event Action<Lane?>? EditorRequested;

    public MainViewFrame Frame => View.Frame;

    public DataGrid Grid => View.List;

    /// <summary>
    /// The selected row, or null when none is selected.
    /// </summary>
    public LaneRow? Selected => View.Selected as LaneRow;

    /// <summary>
    /// The actions lanes.view.json names that the view did not draw.
    /// </summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <summary>
    /// The delete prompt while it is shown, else null.
    /// </summary>
    public Dialog? DeleteDialog { get; private set; }

    /// <summary>
    /// Asks the store for the list again and shows it.
    /// <see cref="Show(IReadOnlyList{LaneRow})"/> is the single place the table is
    /// built.
    /// </summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // With no service the list is empty and the NoStore message is shown.
        var rows = _service is null ? [] : await _service.ListAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    public void Show(IReadOnlyList<LaneRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        View.List.EmptyMessage = _service is null ? NoStore : "No lane yet.";
        // The view takes plain objects. The record operations cast them back to LaneRow.
        View.Show(rows.Cast<object>().ToArray());
        // New is disabled when no store is connected.
        View.Frame.PrimaryButton?.IsEnabled = _service is not null;
    }

    /// <summary>
    /// Hands the lane to the shell, which opens the editor page on it. Null opens a
    /// new lane.
    /// </summary>
    public void RequestEditor(Lane? lane)
    {
        // No service, no editor.
        if (_service is null) return;
        EditorRequested?.Invoke(lane);
    }

    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>
    /// Asks before a delete. It shows a modal dialog over the grid with Cancel first,
    /// then Delete, which runs <see cref="DeleteAsync"/>.
    /// </summary>
    public Dialog ConfirmDelete(LaneRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The title names the record by its code.
        var dialog = new Dialog
        {
            Title = "Delete " + row.Lane.Code + "?",
            TitleGlyph = ModuleShell.GlyphFor("delete"),
            Width = 420,
        };
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        var delete = new Button { Text = "Delete", Variant = ButtonVariant.Primary, Glyph = ModuleShell.GlyphFor("delete") };
        cancel.Clicked += dialog.Close;
        // The dialog is closed only after the store's delete returns. If that call throws, the
        // dialog stays open.
        delete.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog));
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(delete);
        // Set before showing, and the close callback clears it again.
        DeleteDialog = dialog;
        // Shown as a dialog over the scene; DeleteDialog clears when it closes.
        Scene?.ShowDialog(dialog, () => DeleteDialog = null);
        return dialog;
    }

    /// <summary>
    /// Runs the removal, closes the dialog, and runs the list query again.
    /// </summary>
    public async Task DeleteAsync(LaneRow row, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (_service is null) return;
        // The lane is removed by its code.
        await _service.DeleteAsync(row.Lane.Code, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        dialog?.Close();
        // The query runs after the dialog closes, so the table reflects the removal.
        await RequeryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A single-cell read: CellOf.
    /// </summary>
    public static string Cell(LaneRow row, string key) =>
        LaneRecords.CellOf(row, key);

    /// <summary>
    /// The grid's record operations (<see cref="IMainViewRecords"/>).
    /// </summary>
    sealed class LaneRecords : IMainViewRecords
    {
        /// <summary>
        /// The frame's own proposal (<see cref="IMainViewRecords.CanBulk"/>), decided by
        /// BulkDelete.Allows.
        /// </summary>
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        public string Cell(object row, string key) => CellOf((LaneRow)row, key);

        /// <summary>
        /// A key the switch does not list throws, so a misspelled column in lanes.view.json fails
        /// loudly.
        /// </summary>
        public static string CellOf(LaneRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            var l = r.Lane;
            return key switch
            {
                "id" => l.Code,
                "name" => l.Name.Length == 0 ? "—" : l.Name,
                "locode" => l.PortLocode, // port code
                "originTerminalId" => r.OriginName, // Origin
                "destRef" => r.DestinationName,
                "destIsCell" => l.DestinationKind == LaneDestinationKind.Facility
                    ? "Coded facility"
                    : "Rate zone",
                "destKind" => l.DestinationKind == LaneDestinationKind.Facility
                    ? "A coded facility"
                    : "A rate zone",
                "svcCell" => l.ServiceType,
                "miles" => l.Miles?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—",
                // The rate count, zero or more.
                "rateCell" => r.ActiveRates.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in lanes.view.json."),
            };
        }

        public bool Matches(object row, string search)
        {
            var r = (LaneRow)row;
            // A null or blank search matches every row.
            var term = search?.Trim() ?? "";
            return term.Length == 0
                || r.Lane.Code.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.Lane.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.OriginName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || r.DestinationName.Contains(term, StringComparison.OrdinalIgnoreCase);
        }

        public string Derived(string token, IReadOnlyList<object> rows)
        {
            var all = rows.Cast<LaneRow>().ToList();
            return token switch
            {
                "terminalToTerminal" => all.Count(r => r.Lane.DestinationKind == LaneDestinationKind.Facility).ToString("N0"),
                "unpriced" => all.Count(r => r.ActiveRates == 0).ToString("N0"),
                _ => "—",
            };
        }

        public string Pair(object row, MainViewPair pair)
        {
            var r = (LaneRow)row;
            // The port pair prefers the port's composed label, and falls back to the bare code
            // when no port is attached.
            if (pair.Key == "locode") return r.Port?.ComposedLabel ?? r.Lane.PortLocode;
            return pair.Key is { } key ? CellOf(r, key) : pair.Literal;
        }

        public string Summary(object row)
        {
            var r = (LaneRow)row;
            var miles = r.Lane.Miles is { } m ? $", {m} miles" : "";
            return $"{r.OriginName} to {r.DestinationName}{miles}. Priced by {r.ActiveRates} tariffs.";
        }

        /// <summary>
        /// The status line: Unpriced, or the lane's count of active rates.
        /// </summary>
        public string Status(object row)
        {
            var rates = ((LaneRow)row).ActiveRates;
            // Zero or fewer rates show "Unpriced". Three show "3 active rates".
            return rates <= 0 ? "Unpriced" : $"{rates} active rates";
        }

        /// <summary>
        /// Add rate is refused on a lane. On a priced lane the reason is that the rate
        /// editor is not drawn yet. On an unpriced lane it is the contract's own rule.
        /// </summary>
        public string? Refusal(object row, MainViewAction action) => action.Name switch
        {
            AddRateCommand => ((LaneRow)row).ActiveRates != 0 ? RateEditorNotBuilt
                : action.Refusals.FirstOrDefault()?.Rule ?? "No tariff prices this lane yet.",
            _ => null,
        };
    }
}
