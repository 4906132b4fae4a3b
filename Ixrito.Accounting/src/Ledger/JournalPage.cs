using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Ledger;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;

namespace Ixrito.Accounting.Ledger;

// The journal is the world's audit trail: the ordered history of every balanced
// entry, one per document that moved. One screen, built from the shared page
// pieces and never a bespoke branch — a month combo, a window, and a ground to
// close. Reversal is the journal's own action, raised for the shell to carry out.
public sealed class JournalPage : Grid, ICollapseAware
{
    // Action names this page raises; the shell routes them (Reverse) or re-emits
    // the source module's open as a ledger request (OpenSource).
    public const string ReverseCommand = "reverse";
    public const string OpenSourceCommand = "openSource";

    private readonly JournalService _service;
    private readonly IAccountingHostServices _host;
    private readonly FilterStrip _filterStrip = new() { ShowSearch = false };

    private readonly DataGrid _grid = new()
    {
        WidthUnit = SizeUnit.Relative, HeightUnit = SizeUnit.Relative,
        Bounds = SkiaSharp.SKRect.Create(0, 0, 100, 100),
    };

    private readonly FootStrip _foot = new() { Bounds = SkiaSharp.SKRect.Create(0, 0, 0, 34) };
    private readonly Grid _listCell = new() { RowSpacing = 8, ColumnSpacing = 0 };
    private readonly MainViewFrame _frame;
    private bool _filling;
    private string _headerCount;

    public JournalPage(JournalService service, IAccountingHostServices host)
    {
        _service = service;
        _host = host;
        // This page's own filters — the month and the window — sit apart from the
        // header's global period: they page through history rather than re-point
        // the meters everything else reads.
        Month.SelectionChanged += _ =>
        {
            // SetMonths raises _filling while it refills the combo, so a programmatic reselection
            // does not fire FilterChanged and trigger a requery mid-refresh.
            if (!_filling) FilterChanged?.Invoke();
        };

        _grid.Columns.AddRange(
        [
            new() { Id = "id", Header = "Entry", Width = GridLength.Pixels(110), ValueSelector = o => ((JournalEntry)o).Id },
            new() { Id = "date", Header = "Date", Width = GridLength.Pixels(96), ValueSelector = o => ((JournalEntry)o).Date.ToString("d MMM") },
            new() { Id = "description", Header = "Description", ValueSelector = o => ((JournalEntry)o).Description },
            new() { Id = "source", Header = "Source", Width = GridLength.Pixels(120), ValueSelector = o => ((JournalEntry)o).SourceModule ?? "Manual" },
            new() { Id = "amount", Header = "Amount", Width = GridLength.Pixels(110), ValueSelector = o => ((JournalEntry)o).Amount.ToString("N2") },
        ]);

        _grid.SelectionChanged += _ =>
        {
            BindDetail();
            SelectionChanged?.Invoke();
        };

        _listCell.Rows.AddRange([GridLength.Auto, GridLength.Star(1)]);
        _listCell.Columns.Add(GridLength.Star(1));
        _listCell.Add(Paging, 0, 0);
        _listCell.Add(_grid, 1, 0);

        _frame = BladeBar.Wrapped(MainViewFrame.Build(_listCell, _foot, _filterStrip));
        _foot.Grid = _grid;
        // No Create verb: the page is a ledger, not an inbox — entries come from
        // the documents that moved, and being a ledger is why there is an audit.
        _frame.HidePrimary();

        _frame.ActionInvoked += name =>
        {
            if (Selected is not { } entry) return;
            if (name == ReverseCommand) ReverseRequested?.Invoke(entry);
            else if (name == OpenSourceCommand) OpenSource(entry);
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        this.Add(_frame.Root, 0, 0);

        BindDetail();
    }

    // A caption above the grid: it says when a month holds more entries than one
    // page, so a window that does not fit is visibly narrowed rather than silently cut.
    public InfoBar Paging { get; } = new() { Severity = InfoBarSeverity.Informational, IsClosable = false, WrapMessage = true };

    // Strip and detail pane collapse together below each one's reading width: at
    // a phone's width laying them side by side leaves no room for the rows.
    public float CollapseWidth { get; set; }

    public override void Layout()
    {
        // A positive CollapseWidth overrides the page's own width, so the host can force the
        // collapsed layout; zero or less falls back to Bounds.Width.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        // FitRows reports whether the frame changed row sizes, and only then is a second layout
        // pass run to place children in the new rows.
        if (_frame.FitRows()) base.Layout();
    }

    // Guardrails: the frame hosts the reusable list/detail surface used by tests.
    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;

    public ComboBox Month => _filterStrip.List;

    // A shell relays the synchronous Reverse signal on to the ledger workspace.
    public event Action<JournalEntry>? ReverseRequested;

    // A cross-module drill-in: (module id name, document key).
    public event Action<AccountingDestination>? NavigationRequested;
    public event Action? FilterChanged;
    public event Action? SelectionChanged;

    // Reads the selected month's entries through the service, and Show() renders
    // one the workspace already has.
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        string? month = Month.SelectedItem;
        // With no month selected, as in an empty book, nothing is queried and the grid keeps
        // whatever it last showed.
        if (month is null) return;

        var rows = await _service.MonthAsync(month, ct).ConfigureAwait(false);
        // The service call resumed off the dispatcher, so control returns to Ui before Show
        // touches grid items and the frame.
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    // The base's dispatcher, assigned when the page is built. ConfigureAwait keeps
    // the work off it, so the round trip to the data never freezes a screen.
    public FrameDispatcher? Ui { get; set; }

    public void SetMonths(IReadOnlyList<Application.Dashboard.AccountingPeriod> periods)
    {
        ArgumentNullException.ThrowIfNull(periods);

        string? keep = Month.SelectedItem;
        // The flag stays set until the finally block, so even an exception while filling leaves
        // month changes able to raise FilterChanged again.
        _filling = true;
        try
        {
            Month.Items.Clear();
            Month.Items.AddRange(periods.Select(p => p.Label));
            // IndexOf returns -1 when the kept label is no longer offered; Math.Max below turns
            // that into the first month rather than no selection.
            int at = keep is null ? 0 : Month.Items.IndexOf(keep);
            // Empty book: no month to label. Otherwise the selected month
            // survives refreshes, or the first one is picked.
            Month.SelectedIndex = Month.Items.Count == 0 ? -1 : Math.Max(0, at);
        }
        finally
        {
            _filling = false;
        }
    }

    public JournalEntry? Selected => _grid.SelectedItem as JournalEntry;

    public void Show(IReadOnlyList<JournalEntry> entries, bool morePages = false)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // The count is stored because BindDetail and BladeEmpty reuse it whenever the selection
        // changes, not only here.
        _headerCount = Plural(entries.Count);

        // Keep the open entry selected across a window change when it is still in
        // it — the same identity rule every other roster uses.
        string? keep = Selected?.Id;
        _grid.Items.Clear();
        _grid.Items.AddRange(entries);
        _grid.Refresh();
        // Selection is matched by Id rather than reference, because the new list holds fresh
        // objects; an Id no longer present clears the selection.
        _grid.SelectedItem = keep is null ? null : entries.FirstOrDefault(e => e.Id == keep);

        // One window, one truth: the grid speaks in one voice (this month / none
        // match); the footer counts and the caption flags a partial page.
        _grid.EmptyMessage = "Nothing was posted in this month.";
        _grid.FilteredEmptyMessage = "No entry matches the column filters.";
        _foot.Text = ListFoot.Count(entries.Count, "entry", "entries") + (morePages ? " on this page" : "");
        Paging.Message = morePages
            ? "This month has more entries than one page. Narrow the window to see the rest."
            : "";
        // The caption shows only when there is a message, so a full month that fits on one page
        // leaves no empty bar.
        Paging.IsOpen = Paging.Message.Length > 0;

        _frame.ShowHeader("Journal", _headerCount, "");
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.SelectedNoun = "selected";
        BindDetail();
        Layout();
    }

    private void BindDetail()
    {
        if (Selected is not { } e)
        {
            BladeEmpty.Show(_frame, "Journal", "entry", _headerCount);
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice(null, null, null);
            return;
        }

        // A balanced entry passes a null badge, so only out-of-balance entries carry the warning
        // beside the title.
        _frame.ShowBlade(e.Id, e.IsBalanced ? null : "Out of balance",
            $"{e.Date:d MMM yyyy} · {e.SourceModule ?? "Manual"}");

        var sections = new List<(string, string)>
        {
            ("Date", e.Date.ToString("d MMM yyyy")),
            ("Description", e.Description),
            ("Source", e.SourceModule ?? "Manual"),
        };
        if (e.ReversalOf is { } reverses)
            sections.Add(("Reverses", reverses));
        // Each posting becomes a row labelled by account name, after the fixed fields and the
        // optional Reverses row.
        sections.AddRange(e.Postings.Select(p => (p.AccountName, p.Amount.ToString("N2"))));
        _frame.ShowSections(sections.ToArray());

        _frame.ShowNotice(
            e.IsBalanced ? null : "Out of balance",
            e.IsBalanced ? null : $"This entry is {Math.Abs(e.OutBy):N2} out of balance.",
            InfoBarSeverity.Error);

        var reverse = new BladeAction(ReverseCommand, "Reverse", true, null, IconGlyph.Undo);
        // Manual entries have no source document, so they are offered only Reverse; every other
        // entry lists Open source first.
        _frame.ShowActions(e.IsManual
            ? [reverse]
            : [new BladeAction(OpenSourceCommand, "Open source", true, null, IconGlyph.OpenInNewWindow), reverse]);
    }

    // An entry that did not come from a manual edit is another screen's document,
    // and that screen owns the next step. The source names the module that posted
    // it; a name no module answers to is reported as a warning.
    private void OpenSource(JournalEntry entry)
    {
        string? source = entry.SourceModule;
        if (source is null) return;

        // The match ignores case, so a source of "bills" resolves the same module as "Bills"; an
        // unmatched name falls through to the warning.
        if (Enum.TryParse(source, true, out AccountingModuleId module))
        {
            NavigationRequested?.Invoke(new AccountingDestination(module, entry.SourceKey));
            return;
        }

        _host.Notify("No screen shows " + source + ".", AccountingNoticeSeverity.Warning);
    }

    private static string Plural(int rows) => rows == 1 ? "1 entry" : $"{rows:N0} entries";
}
