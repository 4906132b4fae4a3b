using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>
/// Equipment, carried by <c>equipment.view.json</c>: the units grid, the
/// two derived figures (units due off hire, and the per diem spent on the
/// units on hire), the off-hire command and the under-container section.
///
/// <para>A row opens the unit's own page, <c>EquipmentEditorPage</c>,
/// through <see cref="EditorRequested"/>; the primary button asks for a
/// new one.</para>
/// </summary>
public sealed class EquipmentPage : Grid, ICollapseAware
{
    /// <summary>The contract's command that puts the selected unit off hire.</summary>
    public const string OffHireCommand = "action-1";

    /// <summary>
    /// With no service the grid shows this as its empty message and the add button is disabled.
    /// </summary>
    public const string NoStore = "No database is connected, so there is no equipment to list.";

    private readonly EquipmentService? _service;

    public FrameDispatcher? Ui { get; set; }

    public MainView View { get; }

    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    /// <summary>The bulk-delete flow over the grid's rows.</summary>
    public BulkDelete Bulk { get; }

    public MainViewFrame Frame => View.Frame;
    public DataGrid Grid => View.List;
    public EquipmentRow? Selected => View.Selected as EquipmentRow;

    /// <summary>The contract's tokens that no pane draws, for the log.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    /// <summary>Why the last off-hire move was refused, if it was.</summary>
    public string? Refusal { get; private set; }

    public event Action<Task>? Working;

    /// <summary>
    /// The operator opened a unit's own page, or asked for a new one
    /// (<c>null</c>) — loading, saving and the refusals are the editor's
    /// own, not this page's.
    /// </summary>
    public event Action<EquipmentUnit?>? EditorRequested;

    /// <summary>Opens the unit's own page, or a new-unit page for <c>null</c>.</summary>
    public void RequestEditor(EquipmentUnit? unit)
    {
        // Without a service there is nothing to load or save, so the editor is not opened.
        if (_service is not null)
        {
            EditorRequested?.Invoke(unit);
        }
    }

    public EquipmentPage(EquipmentService? service)
    {
        _service = service;

        // A unit's kind, pool, status, dates, rate and 'where' are one
        // record, so the shell's record-level paths fit this view.
        View = new MainView(DrayageContracts.View("equipment.view.json"), new UnitRecords());

        Bulk = new BulkDelete(
            View,
            (row, ct) => DeleteAsync((EquipmentRow)row, ct),
            task => Working?.Invoke(task));

        // Each command acts on the selected row and does nothing when no row is selected.
        View.Frame.ActionInvoked += name =>
        {
            // The off-hire command acts on the selected unit.
            if (name == OffHireCommand && Selected is { } row)
            {
                Working?.Invoke(OffHireAsync(row));
            }

            if (name == "delete" && Selected is { } gone)
            {
                Working?.Invoke(DeleteAsync(gone));
            }

            // The selected row opens its own page.
            if (name == "edit" && Selected is { } open)
            {
                RequestEditor(open.Unit);
            }
        };
        View.Frame.PrimaryInvoked += () => RequestEditor(null);

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(View, 0, 0);

        // Binding an empty list at once sets the empty message and the add button's state before
        // the first requery.
        Show([]);
    }

    /// <summary>Loads the rows off the frame, then rebinds them on it.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // No service lists nothing, and the grid then shows NoStore.
        IReadOnlyList<EquipmentRow> rows = _service is null
            ? []
            : await _service.ListAsync(ct).ConfigureAwait(false);
        // The rows are fetched off the frame; binding them has to happen back on Ui.
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    public void Show(IReadOnlyList<EquipmentRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        View.List.EmptyMessage = _service is null ? NoStore : "No unit yet.";
        View.Show(rows.Cast<object>().ToArray());
        if (Frame.PrimaryButton is Button add)
        {
            add.IsEnabled = _service is not null;
        }
    }

    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>
    /// Puts a unit off hire through <c>EquipmentService.OffHireAsync</c>.
    /// A refusal shows as the frame's rule note; otherwise the list is
    /// requeried.
    /// </summary>
    public async Task OffHireAsync(EquipmentRow row, CancellationToken ct = default)
    {
        if (_service is null)
        {
            return;
        }

        EquipmentSaved moved = await _service.OffHireAsync(row.Unit.Num, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);

        // Refusal is always overwritten, so a later success clears an earlier refusal.
        Refusal = moved.Refusal;
        if (moved.Refusal is { } why)
        {
            Frame.ShowRuleNote(why);
        }
        else
        {
            // The list is requeried only when the move went through, so a refused off-hire leaves
            // the rows as they were.
            await RequeryAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task DeleteAsync(EquipmentRow row, CancellationToken ct = default)
    {
        if (_service is null)
        {
            return;
        }

        // Requeries after the delete whatever the delete did; nothing here checks an outcome.
        await _service.DeleteAsync(row.Unit.Num, ct).ConfigureAwait(false);
        await RequeryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>One grid cell's text for a row, by the contract's key.</summary>
    public static string Cell(EquipmentRow row, string key) => UnitRecords.CellOf(row, key);

    /// <summary>Amounts as the grid shows them: two decimals, grouped.</summary>
    private static string Money(decimal amount) => amount.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Equipment's records — a unit's kind, pool, status, dates, rate and
    /// 'where' are one record, so every lookup the shell makes resolves a
    /// keyed field of the row.
    /// </summary>
    private sealed class UnitRecords : IMainViewRecords
    {
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        public string Cell(object row, string key) => CellOf((EquipmentRow)row, key);

        /// <summary>
        /// One grid cell's text — shared by the grid and the row's summary.
        /// A missing count or place is drawn as a dash.
        /// </summary>
        public static string CellOf(EquipmentRow r, string key)
        {
            ArgumentNullException.ThrowIfNull(r);
            EquipmentUnit unit = r.Unit;
            return key switch
            {
                "num" => unit.Num,
                "kind" => unit.Kind,
                "kindGroup" => unit.Kind == "Genset" ? "Genset" : "Chassis",
                "pool" => unit.Pool,
                "status" => EquipmentUnit.Label(unit.Status),
                "statusCell" => EquipmentUnit.Label(unit.Status),
                "days" => r.Days?.ToString(CultureInfo.InvariantCulture) ?? "—",
                "since" => EquipmentUnit.Short(unit.OnHireSince),
                "rate" => Money(unit.Rate),
                "insp" => EquipmentUnit.Short(unit.LastInspection),
                "where" => unit.LastKnown.Length > 0 ? unit.LastKnown : "—",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in equipment.view.json."),
            };
        }

        public bool Matches(object row, string search)
        {
            EquipmentRow typed = (EquipmentRow)row;
            string needle = search?.Trim() ?? "";
            return needle.Length == 0
                || typed.Unit.Num.Contains(Container.Normalise(needle), StringComparison.OrdinalIgnoreCase)
                || typed.Unit.Pool.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || typed.Unit.LastKnown.Contains(needle, StringComparison.OrdinalIgnoreCase);
        }

        public string Derived(string token, IReadOnlyList<object> rows)
        {
            List<EquipmentRow> all = rows.Cast<EquipmentRow>().ToList();
            return token switch
            {
                "offHireDue" => all.Count(r => r.Unit.Status == EquipmentStatus.OffHireDue)
                    .ToString("N0", CultureInfo.InvariantCulture),
                "onHirePerDay" => Money(all.Where(r => r.Unit.OnHire).Sum(r => r.Unit.Rate)),
                _ => "—",
            };
        }

        public string? Summary(object row)
        {
            EquipmentUnit unit = ((EquipmentRow)row).Unit;
            return $"{unit.Kind} from the {unit.Pool} pool, last seen at {CellOf((EquipmentRow)row, "where")}.";
        }

        public string Status(object row) => EquipmentUnit.Label(((EquipmentRow)row).Unit.Status);

        /// <summary>
        /// A unit's under-container rows: each container's number, the
        /// other columns drawn as dashes.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section)
        {
            // Only the section labelled exactly "Under container" has rows; any other section is
            // left empty.
            if (section.Label != "Under container")
            {
                return [];
            }

            List<IReadOnlyList<string>> cells = [];
            // Each row holds three cells to fill the section's columns: the container number, then
            // two dashes.
            cells.AddRange(((EquipmentRow)row).UnderContainers.Select(c => (IReadOnlyList<string>)[c.Num, "—", "—"]));
            return cells.AsReadOnly();
        }

        /// <summary>
        /// The page's one condition: off-hire is allowed only from Off-hire
        /// due.
        /// </summary>
        public string? Refusal(object row, MainViewAction action)
        {
            // Every other command, and off-hire from Off-hire due, is allowed.
            if (action.Name != EquipmentPage.OffHireCommand || ((EquipmentRow)row).Unit.Status == EquipmentStatus.OffHireDue)
            {
                return null;
            }

            // The command's own stated condition, when it has one.
            return action.Refusals.FirstOrDefault()?.Rule ?? "Mark off-hire due first.";
        }
    }
}
