using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

/// <summary>The Yards catalogue: one row per yard, in the shared master/detail shell. The
/// view contract (yard.view.json) supplies the list and card. New-yard and Edit raise
/// <see cref="EditorRequested"/> for a routed editor page, and Delete is confirmed in a
/// Dialog first.</summary>
public sealed class YardsPage : Grid, ICollapseAware
{
    public YardsPage(YardService service)
    {
        _service = service;

        View = new MainView(DrayageContracts.View("yard.view.json"),
            new YardRecords());
        // Bulk deletes go through the same DeleteAsync as the dialog, with no dialog to close, and
        // each run is reported through Working like a single delete.
        Bulk = new BulkDelete(View, (row, ct) =>
            DeleteAsync((YardRow)row, ct: ct), run => Working?.Invoke(run));

        View.Frame.ActionInvoked += name =>
        {
            // Delete opens the dialog only when the service raises no refusal for the row, so a
            // refused delete never reaches the confirmation step.
            if (name == "delete" && Selected is { } row && YardService.DeleteRefusal(row) is null)
            {
                ConfirmDelete(row);
            }
            else if (name == "edit" && Selected is { } edited)
            {
                RequestEditor(edited);
            }
            else if (name == OpenYardCommand && Selected is { } location)
            {
                OpenRequested?.Invoke(location.Yard.Id);
            }
        };
        // The primary New action routes the editor with a null row, which the editor treats as a
        // new yard.
        View.Frame.PrimaryInvoked += () => RequestEditor(null);

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(View, 0, 0);

        // Showing an empty list at once sets the empty message and the New button's state before
        // the first query returns.
        Show([]);
    }

    /// <summary>Shown as the list's empty state when there is no database behind the app.</summary>
    public const string NoStore = "No database is connected, so there are no yards to list.";

    /// <summary>The view's action that opens the selected yard elsewhere in the app.</summary>
    public const string OpenYardCommand = "action-1";

    private readonly YardService _service;

    /// <summary>The frame dispatcher the page switches back to after awaiting the service.</summary>
    public FrameDispatcher? Ui { get; set; }

    /// <summary>The width below which the shell collapses to a single pane.</summary>
    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    public event Action<Task>? Working;

    /// <summary>The editor page to route: the row to edit, or null for a new yard.</summary>
    public event Action<YardRow>? EditorRequested;

    /// <summary>Raised with the selected yard's id when its "Open" action is invoked.</summary>
    public event Action<string>? OpenRequested;

    /// <summary>Why a delete was refused, if it was.</summary>
    public string? Refusal { get; private set; }

    /// <summary>The open confirmation dialog, for tests.</summary>
    public Dialog? DeleteDialog { get; private set; }

    /// <summary>Opens the editor route (<see cref="EditorRequested"/>) for the selected
    /// yard in edit mode, or — with <paramref name="row"/> null — in new mode.</summary>
    public void RequestEditor(YardRow? row)
    {
        // Without a service there is nowhere to save, so no editor is routed at all.
        if (_service is not null)
        {
            EditorRequested?.Invoke(row);
        }
    }

    /// <summary>The shared master/detail shell — list, detail, action bar.</summary>
    public MainView View { get; }

    /// <summary>The yard module's bulk-delete wiring — see <see cref="BulkDelete"/>.</summary>
    public BulkDelete Bulk { get; }

    /// <summary>The view's own header, action bar and New.</summary>
    public MainViewFrame Frame => View.Frame;

    /// <summary>The shell's inner list.</summary>
    public DataGrid Grid => View.List;

    /// <summary>The selected yard row, or null when nothing is selected.</summary>
    public YardRow? Selected => View.Selected as YardRow;

    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // Without a service the list is empty rather than queried; the work after the await runs
        // off the frame thread, so the page switches back before touching the view.
        var rows = _service is null ? [] : await _service.ListAsync(ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    /// <summary>Parts of the view contract the shell does not draw yet.</summary>
    public IReadOnlyList<string> NotDrawn => DrayageContracts.ViewNotDrawn(View.Contract);

    public void Show(IReadOnlyList<YardRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The empty message tells apart "no yards yet" from "no database behind the app".
        View.List.EmptyMessage = _service is { } ? "No yard yet." : NoStore;
        View.Show(rows);
        if (Frame.PrimaryButton is { } primary)
        {
            // New stays disabled whenever there is no service to create a yard in.
            primary.IsEnabled = _service is not null;
        }
    }

    /// <summary>Opens the confirmation dialog for "Delete", titled with the yard's id and
    /// name.</summary>
    public Dialog ConfirmDelete(YardRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var dialog = new Dialog
        {
            Title = $"Delete {row.Yard.Id} · {row.Yard.Name}?",
            TitleGlyph = ModuleShell.GlyphFor("delete"),
            Width = 420f,
        };
        var cancel = new Button
        {
            Text = "Cancel",
            Variant = ButtonVariant.Secondary,
        };
        var delete = new Button
        {
            Text = "Delete",
            Variant = ButtonVariant.Primary,
            Glyph = ModuleShell.GlyphFor("delete"),
        };
        cancel.Clicked += dialog.Close;
        // The delete itself runs as a task handed to Working; the dialog stays open until the
        // service answers.
        delete.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog));
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(delete);
        DeleteDialog = dialog;
        // The dialog reference is cleared when the scene closes it, so DeleteDialog is non-null
        // only while a confirmation is showing.
        Scene?.ShowDialog(dialog, () => DeleteDialog = null);
        return dialog;
    }

    /// <summary>
    /// Deletes the row, closes the open dialog (if any), and requeries — or surfaces the
    /// refusal.
    /// </summary>
    public async Task DeleteAsync(YardRow row, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        // With no service the call returns quietly, leaving Refusal and any open dialog unchanged.
        if (_service is null)
        {
            return;
        }

        var refusal = await _service.DeleteAsync(row.Yard.Id, ct).ConfigureAwait(false);
        // Switch back to the frame thread before closing the dialog or touching the frame.
        await FrameSwitch.SwitchTo(Ui);
        // The dialog closes whether the delete succeeded or was refused; a refusal is then shown
        // as a rule note on the frame.
        dialog?.Close();
        Refusal = refusal;
        if (refusal is null)
        {
            // Only a successful delete requeries; a refused one keeps the current rows.
            await RequeryAsync(ct).ConfigureAwait(false);
        }
        else
        {
            Frame.ShowRuleNote(refusal);
        }
    }

    /// <summary>Cell text for one column of a yard row.</summary>
    public static string Cell(YardRow row, string key) => YardRecords.CellOf(row, key);

    public override void Layout()
    {
        View.Arrange(Bounds);
        base.Layout();
    }

    /// <summary>The main view's seam onto a yard row (IMainViewRecords). Cells read the
    /// row by attribute key; search matches the id, name and place.</summary>
    private sealed class YardRecords : IMainViewRecords
    {
        /// <summary>
        /// Which rows may take a bulk action is decided by BulkDelete, not here.
        /// </summary>
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        /// <summary>
        /// Counts are grouped with invariant culture, so 12345 shows as "12,345" on every machine.
        /// </summary>
        private static string N(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

        public string Cell(object row, string key) => CellOf((YardRow)row, key);

        /// <summary>
        /// Every key in yard.view.json must be handled here; an unknown key throws rather than
        /// showing a blank cell.
        /// </summary>
        public static string CellOf(YardRow r, string key) => key switch
        {
            "id" => r.Yard.Id,
            "name" or "recordName" => r.Yard.Name,
            "place" => r.Yard.PlaceLocode,
            "positions" => N(r.Positions),
            "occupied" => N(r.Occupied),
            "blocks" => r.Yard.Blocks.Count == 0
                ? "—"
                : string.Join(" · ", r.Yard.Blocks.Select(b => b.Block.ToString())),
            "changedAt" => r.Yard.ChangedAt?.ToLocalTime()
                .ToString("d MMM yyyy · HH:mm", CultureInfo.InvariantCulture) ?? "—",
            _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in yard.view.json."),
        };

        public bool Matches(object row, string? search)
        {
            var r = (YardRow)row;
            var q = search?.Trim() ?? "";
            // An empty or whitespace-only search matches every row; the place is matched both as
            // its code and as its resolved name.
            return q.Length == 0
                || r.Yard.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Yard.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Yard.PlaceLocode.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Place.Contains(q, StringComparison.OrdinalIgnoreCase);
        }

        public string Derived(string token, IReadOnlyList<object> rows)
        {
            var yards = rows.Cast<YardRow>().ToList();
            return token switch
            {
                "positions" => N(yards.Sum(r => r.Positions)),
                "occupied" => N(yards.Sum(r => r.Occupied)),
                _ => "—",
            };
        }

        public string Pair(object row, MainViewPair pair)
            => pair.Key is null ? pair.Literal! : CellOf((YardRow)row, pair.Key);

        public string Summary(object row)
        {
            var r = (YardRow)row;
            return $"{r.Yard.Name} at {r.Place}. {N(r.Positions)} positions in "
                + $"{r.Yard.Blocks.Count} blocks, {N(r.Occupied)} occupied.";
        }

        /// <summary>The master-list subtitle: how many of the yard's positions are occupied.</summary>
        public string Status(object row)
        {
            var r = (YardRow)row;
            return $"{N(r.Occupied)} of {N(r.Positions)}";
        }

        public string ActionLabel(object row, MainViewAction action) => action.Label;

        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section)
        {
            var r = (YardRow)row;
            // Only a section whose label starts with "Blocks" gets rows: one per block, with its
            // occupancy, e.g. "40 of 120".
            return section.Label.StartsWith("Blocks", StringComparison.Ordinal)
                ? [.. r.Yard.Blocks.Select(b => (IReadOnlyList<string>)
                    [b.Block.ToString(), Yards.Label(b.Block), $"{N(r.OccupiedIn(b.Block))} of {N(b.Positions)}"])]
                : [];
        }

        public IReadOnlyList<string> SectionLines(object row, MainViewSection section) => [];

        public string? Refusal(object row, MainViewAction action)
            => action.Name == "delete" ? YardService.DeleteRefusal((YardRow)row) : null;
    }
}
