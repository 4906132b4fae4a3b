using System.Globalization;
using Ixrito.Drayage.Application;
using Ixrito.Markup;

namespace Ixrito.Drayage;

// The Terminals module's list page, template-driven. The search strip, the table and the pair cards are the shared
// MainView's, drawn from terminals.view.json; this class adds the terminal's logic to what the template cannot know:
// every cell a terminal draws, the matching, the counts in the chart row, the selection gating, and the catalogue browse.
//
// The catalogue dialog renders itself (TerminalCatalogueDialog); here only the open lifecycle, and the notice shown
// when Accounting cannot list.
public sealed class TerminalsPage : Grid, ICollapseAware
{
    public const string AppointmentsCommand = "action-1";

    public const string NoStore = "No database is connected, so there are no terminals to list.";
    public const string NotComposed = "Accounting is not composed in this host, so terminals cannot show who operates them.";
    public const string CatalogueCommand = "add-from-catalogue";

    private readonly TerminalService _service;
    private IReadOnlyList<TerminalRow> _all = [];

    public TerminalsPage(TerminalService service)
    {
        _service = service;

        View = new MainView(DrayageContracts.View("terminals.view.json"), new TerminalRecords());
        // Bulk deletion reuses DeleteAsync row by row, so each deleted row triggers its own
        // requery.
        Bulk = new BulkDelete(View, (row, ct) => DeleteAsync((TerminalRow)row, ct: ct), task => Working?.Invoke(task));

        View.Frame.ActionInvoked += name =>
        {
            if (name == "delete" && Selected is { } selected)
            {
                ConfirmDelete(selected);
            }
            else if (name == "edit" && Selected is { } edit)
            {
                RequestEditor(edit.Terminal);
            }
            else if (name == AppointmentsCommand && Selected is { } schedule && TerminalFacts.LineCount(schedule) > 0)
            {
                AppointmentsRequested?.Invoke(schedule.Terminal.Id);
            }
        };

        View.Frame.PrimaryInvoked += () => RequestEditor(null);

        View.Frame.CommandInvoked += name =>
        {
            if (name == CatalogueCommand)
            {
                OpenCatalogue();
            }
        };

        // The info bar depends on the selected row, so every selection change recomputes it.
        View.List.SelectionChanged += _ => ShowNotice();

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star());
        Columns.Add(GridLength.Star());
        Add(View, 0, 0);

        // The page starts in its empty state until the first RequeryAsync.
        Show([]);
    }

    public FrameDispatcher Ui { get; set; }

    public float CollapseWidth
    {
        get => View.CollapseWidth;
        set => View.CollapseWidth = value;
    }

    public MainView View { get; }

    public BulkDelete Bulk { get; }

    public MainViewFrame Frame => View.Frame;

    public Ixrito.DataGrid Grid => View.List;

    public FilterStrip Strip => View.Strip;

    public FootStrip Foot => View.Foot;

    public IReadOnlyList<TerminalRow> AllRows => _all;

    public TerminalRow? Selected => View.Selected as TerminalRow;

    // What here falls short of the template: the view's own gaps, the catalogue dialog's, and the review flag.
    public IReadOnlyList<string> NotDrawn =>
    [
        .. DrayageContracts.ViewNotDrawn(View.Contract),
        .. TerminalCatalogueDialog.NotDrawn,
        "blade reviewFlag (D24): a catalogue reload that renames or retires a code flags the terminal for review; the reference load is not Drayage's and flags nothing yet, so Review never shows (AB#3544 B)",
    ];

    public TerminalCatalogueDialog? Catalogue { get; private set; }

    public TerminalCatalogueDialog? OpenCatalogue()
    {
        // The catalogue writes terminals, so it is refused under the same conditions that disable
        // the primary button: no store, or a notice.
        if (_service is null || Notice is not null)
        {
            return null;
        }

        var dialog = new TerminalCatalogueDialog(_service) { Ui = Ui };
        dialog.Working += task => Working?.Invoke(task);
        // A catalogue commit changes the store, so the list is requeried. The task is handed to
        // Working like every other load.
        dialog.Committed += _ => Working?.Invoke(RequeryAsync());
        Catalogue = dialog;
        // The close callback clears Catalogue, so the property is non-null only while the dialog
        // is shown.
        Scene?.ShowDialog(dialog, () => Catalogue = null);
        var load = dialog.LoadAsync();
        Working?.Invoke(load);

        return dialog;
    }

    public Dialog? DeleteDialog { get; private set; }

    public event Action<Task>? Working;

    public event Action<string>? AppointmentsRequested;

    public event Action<Terminal?>? EditorRequested;

    // A store with no accounting engine shows the empty state and writes nothing; a store that cannot list names the
    // condition where an empty list would read as "no terminals yet".
    public string? Notice { get; private set; }

    public async Task RequeryAsync(CancellationToken ct = default)
    {
        if (_service is null)
        {
            // With no service there is nothing to await, but Show still has to run on the UI
            // frame.
            await FrameSwitch.SwitchTo(Ui);
            Show([]);

            return;
        }

        string? notice = null;
        IReadOnlyList<TerminalRow> rows;

        try
        {
            // ConfigureAwait(false) lets the listing finish off the UI frame. Nothing on the page
            // is touched until the switch below.
            rows = await _service.ListAsync(ct).ConfigureAwait(false);
        }
        catch (AccountingNotComposedException)
        {
            // An Accounting that is not composed lists as empty with a notice, not as an error.
            // Any other exception propagates to whoever awaits the Working task.
            rows = [];
            notice = NotComposed;
        }

        // Notice, Show and the frame's notice are UI state, so they are set only after returning
        // to the Ui dispatcher.
        await FrameSwitch.SwitchTo(Ui);
        // Notice must be set before Show, because Show reads it for the empty message, the primary
        // button and the info bar.
        Notice = notice;
        Show(rows);
    }

    // Swaps what the page shows.
    public void Show(IReadOnlyList<TerminalRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        _all = rows;
        // The empty message follows a fixed precedence. No store wins, then the Accounting notice,
        // then the plain empty text.
        View.List.EmptyMessage = _service is null ? NoStore : Notice ?? "No terminal yet.";
        View.Show(rows.ToArray());

        if (Frame.PrimaryButton is { } primary)
        {
            // The tooltip carries the notice text while disabled. It is null otherwise, which
            // clears any earlier tooltip.
            primary.IsEnabled = _service is not null && Notice is null;
            primary.Tooltip = Notice;
        }

        ShowNotice();
    }

    // Arrange the view to the page's bounds before the base layout.
    public override void Layout()
    {
        // The view fills the whole page, so it is arranged to Bounds before the grid lays out its
        // children.
        View.Arrange(Bounds);
        base.Layout();
    }

    public Dialog ConfirmDelete(TerminalRow row)
    {
        ArgumentNullException.ThrowIfNull(row);

        var dialog = new Dialog
        {
            Title = $"Delete {row.Terminal.Name}?",
            TitleGlyph = ModuleShell.GlyphFor("delete"),
            Width = 420,
        };
        var cancel = new Button { Text = "Cancel", Variant = ButtonVariant.Secondary };
        var confirm = new Button
        {
            Text = "Delete",
            Variant = ButtonVariant.Danger,
            Glyph = ModuleShell.GlyphFor("delete"),
        };
        cancel.Clicked += dialog.Close;
        confirm.Clicked += () => Working?.Invoke(DeleteAsync(row, dialog));
        dialog.Buttons.Add(cancel);
        dialog.Buttons.Add(confirm);

        DeleteDialog = dialog;
        Scene?.ShowDialog(dialog, () => DeleteDialog = null);

        return dialog;
    }

    public async Task DeleteAsync(TerminalRow row, Dialog? dialog = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(row);

        if (_service is null)
        {
            return;
        }

        // The store delete comes first. If it throws, the dialog stays open and no requery runs,
        // so the list never drops a row the store still holds.
        await _service.DeleteAsync(row.Terminal.Id, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // Bulk deletes pass no dialog, so there is nothing to close.
        dialog?.Close();
        await RequeryAsync(ct).ConfigureAwait(false);
    }

    public void RequestEditor(Terminal? terminal)
    {
        if (_service is not null && Notice is null)
        {
            EditorRequested?.Invoke(terminal);
        }
    }

    private void ShowNotice()
    {
        if (Notice is not null)
        {
            Frame.ShowNotice("Accounting not composed", Notice, InfoBarSeverity.Warning);

            return;
        }

        // Notices take precedence in this order: the Accounting notice for every row, then fields
        // still to complete, then a missing operator. Only when none applies is the bar cleared.
        if (Selected is { } selected && TerminalService.StillMissing(selected.Terminal) is { Count: > 0 } missing)
        {
            Frame.ShowNotice("Still to complete",
                "Add the " + string.Join(", ", missing) + " in Edit before this terminal is used.",
                InfoBarSeverity.Informational);

            return;
        }

        // A null Operator on a row means the organization id did not resolve in Accounting.
        if (Selected is { Operator: null })
        {
            Frame.ShowNotice("Operator not found", "The organization this terminal names is not in Accounting.", InfoBarSeverity.Warning);

            return;
        }

        Frame.ShowNotice(null, null, null);
    }

    // One terminal's view of one key. The key says which field; this knows what each field holds and how it is shown.
    public static string Cell(TerminalRow row, string key) => TerminalRecords.CellOf(row, key);

    // The page's records, and the whole of its logic the template does not derive. The shared MainView draws
    // a terminal record through what this says of it: a cell is read from one key; search matches a row as a whole;
    // and each chart token counts the local terminal records.
    private sealed class TerminalRecords : IMainViewRecords
    {
        public bool CanBulk(object row, string action) => BulkDelete.Allows(this, row, action);

        // The page draws no emphasis, but what it reads as missing is decided here.
        public bool Lacks(object row, string field) =>
            field switch
            {
                "operator" => ((TerminalRow)row).Terminal.OperatorOrganizationId.Trim().Length == 0,
                "time zone" => ((TerminalRow)row).Terminal.TimeZone.Trim().Length == 0,
                "gate hours" => ((TerminalRow)row).Terminal.Gate.Trim().Length == 0,
                _ => false,
            };

        public string Cell(object row, string key) => CellOf((TerminalRow)row, key);

        public static string CellOf(TerminalRow row, string key)
        {
            ArgumentNullException.ThrowIfNull(row);

            var terminal = row.Terminal;
            var party = row.Operator;

            return key switch
            {
                "name" => terminal.Name,
                "kind" => TerminalFacts.KindLabel(terminal.Kind),
                "gate" => Dash(terminal.Gate),
                "pool" => Dash(terminal.ChassisPool),
                "appt" => Dash(terminal.AppointmentSystem),
                "dual" => terminal.DualTransactions is { } dual ? dual ? "Yes" : "No" : "—",
                "smdg" => Dash(terminal.Smdg),
                "firms" => Dash(terminal.Firms),
                "portCell" => TerminalFacts.PortCell(row),
                "lineCell" => TerminalFacts.LineCount(row).ToString(CultureInfo.InvariantCulture),
                "registered" => TerminalFacts.OperatorCell(row),
                "operatorOrganizationId" => TerminalFacts.OperatorCell(row),
                "tax" => party?.TaxId ?? "—",
                "status" => party?.Status.ToString() ?? "—",
                "gateContactId" => row.GateContact?.Name ?? "—",

                // A local list has no review flag to draw, so the mark is a dash, never an invented value.
                "reviewFlag" => "—",
                _ => throw new ArgumentOutOfRangeException(nameof(key), key, "Not a key in terminals.view.json."),
            };
        }

        public bool Matches(object row, string search) => TerminalFacts.Matches((TerminalRow)row, search);

        // The chart row's two tail cards, each from the local terminal records alone: Rail-ramps counts the
        // records of Kind Rail, Operators counts the distinct operator ids among them.
        public string Derived(string token, IReadOnlyList<object> rows)
        {
            var terminals = rows.Cast<TerminalRow>().Select(r => r.Terminal).ToList();

            return token switch
            {
                "railRamps" => terminals.Count(t => t.Kind == TerminalKind.RailRamp).ToString("N0"),
                "operators" =>
                    terminals.Select(t => t.OperatorOrganizationId)
                        .Where(id => id.Length > 0)
                        .Distinct(StringComparer.Ordinal)
                        .Count()
                        .ToString("N0"),

                _ => "—",
            };
        }

        public string Pair(object row, MainViewPair pair)
        {
            var item = (TerminalRow)row;

            // A pair that names a key is drawn exactly as its table cell. The label switch only
            // covers keyless pairs, and an unknown label falls back to the pair's literal text.
            if (pair.Key is { } key)
            {
                return CellOf(item, key);
            }

            return pair.Label switch
            {
                "Port" => TerminalFacts.PortCell(item),
                "Roles" => item.Operator is { Roles.Count: > 0 } operatorSummary
                    ? string.Join(" · ", operatorSummary.Roles)
                    : "—",
                "Also operates" => item.AlsoOperates.Count > 0
                    ? string.Join(" · ", item.AlsoOperates)
                    : "this terminal only",
                "Phone" => item.GateContact is { Phone.Length: > 0 } contact ? contact.Phone! : "—",
                "Source" => item.Terminal.FromCatalogue ? "Catalogue · SMDG" : "Entered by hand",
                _ => pair.Literal,
            };
        }

        public string Summary(object row) => TerminalFacts.Summary((TerminalRow)row);

        public IReadOnlyList<IReadOnlyList<string>> SectionRows(object row, MainViewSection section)
        {
            var item = (TerminalRow)row;

            // Only the "Lines calling here" section has rows. Every other section is empty.
            if (section.Label != "Lines calling here")
            {
                return [];
            }

            List<IReadOnlyList<string>> all = [];
            // Each line yields three cells. With services "S" on line "L", the first cell reads "L
            // · S". With no services it reads "L" alone.
            all.AddRange(item.LineCalls.Select(c => (IReadOnlyList<string>)[c.Services.Length > 0 ? $"{c.Line} · {c.Services}" : c.Line, Dash(c.Empties), Dash(c.FreeTime)]));

            return all;
        }

        public IReadOnlyList<string> SectionLines(object row, MainViewSection section)
        {
            var item = (TerminalRow)row;

            // Without an operator there is no address, so the Location section is empty.
            if (section.Label != "Location" || item.Operator is not { Address: var address })
            {
                return [];
            }

            // The address as Accounting carries it: its own lines first, then a bare city/state/postal line and the
            // country.
            var cityLine = string.Join(" ", new[] { string.Join(", ", new[] { address.City, address.State }.Where(s => s.Length > 0)), address.PostalCode }
                .Where(s => s.Length > 0));

            List<string> all = [];
            // Lines that are blank after trimming are omitted. Kept lines are not trimmed.
            all.AddRange(new[] { address.Line1, address.Line2, cityLine, address.Country }.Where(s => s.Trim().Length > 0));

            return all;
        }

        public string? Status(object row) => ((TerminalRow)row).Operator?.Status.ToString();

        public string? Refusal(object row, MainViewAction action)
        {
            if (action.Name != AppointmentsCommand)
            {
                return null;
            }

            var item = (TerminalRow)row;

            // A terminal with calling lines is never refused. Otherwise the first refusal the view
            // file declares wins over the computed reason.
            return TerminalFacts.LineCount(item) != 0
                ? null
                : action.Refusals.FirstOrDefault()?.Rule ?? TerminalFacts.AppointmentsRefusal(item);
        }

        /// <summary>
        /// Trim only decides blankness. A non-blank value is returned as stored, spaces included.
        /// </summary>
        private static string Dash(string value) => value.Trim().Length == 0 ? "—" : value;
    }
}
