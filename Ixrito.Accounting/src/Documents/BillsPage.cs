using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;

namespace Ixrito.Accounting.Documents;

// Vendor bills, and running the pay run to clear them — one screen over
// BillService. Attaching a bill to a vendor is naming it and its amount; this
// page approves it (the discipline gate: an attached document is the rule an
// intern cannot click past), schedules it, and runs the cheque batch: tick what
// is done, the panel commits, and the total leaves the bank as one line
// (G06/G07/R01).
public sealed class BillsPage : Grid, ICollapseAware
{
    public const string ApproveCommand = "approve";
    public const string ScheduleCommand = "schedule";
    public const string AttachCommand = "attach";
    public const string PayRunCommand = "payRun";

    private readonly BillService _service;
    private readonly IAccountingHostServices _host;
    private readonly DateOnly _today;
    private readonly HashSet<string> _ticked = [];

    private IReadOnlyList<BillSummary> _rows = Array.Empty<BillSummary>();

    private readonly FilterStrip _filterStrip = new();

    private readonly DataGrid _grid = new()
    {
        WidthUnit = SizeUnit.Relative, HeightUnit = SizeUnit.Relative,
        Bounds = SkiaSharp.SKRect.Create(0, 0, 100, 100),
    };

    private readonly FootStrip _foot = new() { Bounds = SkiaSharp.SKRect.Create(0, 0, 0, 34) };
    private readonly MainViewFrame _frame;
    private string _headerCount;

    public BillsPage(BillService service, IAccountingHostServices host, DateOnly today)
    {
        _service = service;
        _host = host;
        _today = today;
        _filterStrip.Segments.Items.AddRange(["All", "To approve", "Approved", "Scheduled", "Paid"]);
        _filterStrip.Segments.SelectedIndex = 0;
        _filterStrip.Segments.SelectionChanged += _ => FilterChanged?.Invoke();
        _filterStrip.Search.Placeholder = "Search bills…";
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();

        _grid.Columns.AddRange(
        [
            new() { Id = "kind", Header = "Kind", Width = GridLength.Pixels(100), ValueSelector = o => BillWords.Of(((BillSummary)o).Kind) },
            new() { Id = "number", Header = "Number", Width = GridLength.Pixels(110), ValueSelector = o => ((BillSummary)o).Number },
            new() { Id = "vendor", Header = "Vendor", ValueSelector = o => ((BillSummary)o).VendorLabel },
            new() { Id = "due", Header = "Due", Width = GridLength.Pixels(110), ValueSelector = o => ((BillSummary)o).DueIn(today) },
            new() { Id = "doc", Header = "Doc", Width = GridLength.Pixels(60), ValueSelector = o => ((BillSummary)o).HasDocument ? "yes" : "—" },
            new() { Id = "amount", Header = "Amount", Width = GridLength.Pixels(110), ValueSelector = o => ((BillSummary)o).Amount.ToString("N2") },
            new() { Id = "status", Header = "Status", Width = GridLength.Pixels(110), ValueSelector = o => BillWords.Of(((BillSummary)o).Status) },
        ]);

        _grid.SelectionChanged += _ =>
        {
            BindDetail();
            SelectionChanged?.Invoke();
        };
        _grid.CanTick = true;
        // The grid's tick column delivers each change here, by the bill's number.
        _grid.TicksChanged += () =>
        {
            var ticked = _grid.TickedItems;
            foreach (var bill in _rows) Tick(bill.Number, ticked.Contains(bill));
        };

        _frame = BladeBar.Wrapped(MainViewFrame.Build(_grid, _foot, _filterStrip));
        _foot.Grid = _grid;
        _frame.PrimaryInvoked += () => Working?.Invoke(CommitPayRunAsync());

        _frame.ActionInvoked += name =>
        {
            if (Selected is not { } bill) return;
            switch (name)
            {
                // The when guards repeat the enabled state, so a stale or forced invocation on a
                // bill that cannot be approved or scheduled does nothing.
                case ApproveCommand when bill.CanApprove:
                    Working?.Invoke(ApproveAsync(bill));
                    break;
                case ScheduleCommand when bill.CanSchedule:
                    ScheduleRequested?.Invoke(bill);
                    break;
                case AttachCommand:
                    AttachRequested?.Invoke(bill);
                    break;
            }
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        this.Add(_frame.Root, 0, 0);

        BindDetail();
    }

    // Strip and detail pane collapse together below each one's reading width: at
    // a phone's width laying them side by side leaves no room for the rows.
    public float CollapseWidth { get; set; }

    public override void Layout()
    {
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        if (_frame.FitRows()) base.Layout();
    }

    // Guardrails: the frame hosts the reusable list/detail surface used by tests.
    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;
    public SegmentedControl Filter => _filterStrip.Segments;

    // Lifts this page's detached work onto the typed error surface: the shell
    // subscribes and attaches the observer.
    public event Action<Task>? Working;

    // Why Approve is unavailable for the selected bill — null when it is not.
    // A pure read, so the rule is checkable without the shell.
    public string? ApproveRule { get; private set; }

    public IReadOnlyCollection<string> Ticked => _ticked;

    // The last pay run this page committed — null until one runs. Tests and the
    // host both read it; subscribers use Working to await the write.
    public PayRunOutcome? LastPayRun { get; private set; }

    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // Segment 0 is "All" and means no status filter; later segments map to BillStatus by
        // position minus one, so the segment order must match the enum order.
        BillStatus? status = Filter.SelectedIndex <= 0 ? null : (BillStatus)(Filter.SelectedIndex - 1);
        var rows = await _service.RosterAsync(status, _filterStrip.Search.Text, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        // The dispatcher switch comes before Show, for the same reason as on the journal page: the
        // roster query resumed off the UI thread.
        Show(rows);
    }

    // The base's dispatcher, assigned when the page is built. ConfigureAwait keeps
    // the work off it, so the round trip to the data never freezes a screen.
    public FrameDispatcher? Ui { get; set; }

    // An attach or status edit that kept this select makes the host call again,
    // and the same bill comes back selected.
    public event Action? FilterChanged;
    public event Action? SelectionChanged;

    // The host answers with the reusable FileDialog: only the shell owns dialogs.
    public event Action<BillSummary>? AttachRequested;
    public event Action<BillSummary>? ScheduleRequested;

    public BillSummary? Selected => _grid.SelectedItem as BillSummary;

    public void Show(IReadOnlyList<BillSummary> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        _headerCount = Plural(rows.Count);
        // The shown rows are kept so a pay run only pays ticked bills that are in the current
        // filtered roster, not every number ever ticked.
        _rows = rows;

        // Keep the open bill selected across a filter change when it is still in
        // the list — the same identity rule every other roster uses.
        string? keep = Selected?.Number;
        _grid.Items.Clear();
        _grid.Items.AddRange(rows);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(b => b.Number == keep);

        // One filter, one answer: the same sentence names the row and the count.
        _grid.EmptyMessage = ListEmptyState.Sentence("bills", _filterStrip.Search.Text,
            _filterStrip.Segments.SelectedIndex switch
            {
                <= 0 => null,
                1 => "No bills to approve.",
                _ when _filterStrip.Segments.SelectedIndex < _filterStrip.Segments.Items.Count =>
                    "No " + _filterStrip.Segments.Items[_filterStrip.Segments.SelectedIndex].ToLowerInvariant() + " bills.",
                _ => null,
            },
            "No bills yet. A vendor's bill is approved here once its document is attached, and a pay run pays it.");
        _grid.FilteredEmptyMessage = "No bill matches the column filters.";

        _foot.Text = ListFoot.Join(ListFoot.Count(rows.Count, "bill", "bills"),
            $"{rows.Where(b => b.Status != BillStatus.Paid).Sum(b => b.Amount):N2} to pay");

        // "Pay run…" is the primary command label, and invoking it commits the ticked batch
        // through CommitPayRunAsync.
        _frame.ShowHeader("Bills", _headerCount, "Pay run…");
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.SelectedNoun = "selected";
        BindDetail();
        Layout();
    }

    // The grid's cell-change delivery ticks and unticks without rebinding the
    // row — it neither selected nor opened it, and the state lives here, by
    // the bill's unique number.
    public void Tick(string number, bool ticked)
    {
        // A HashSet makes repeated ticks of the same number harmless, and unticking a number never
        // ticked does nothing.
        if (ticked) _ticked.Add(number);
        else _ticked.Remove(number);
    }

    // ---- Detail ---------------------------------------------------------

    private void BindDetail()
    {
        if (Selected is not { } bill)
        {
            BladeEmpty.Show(_frame, "Bills", "bill", _headerCount);
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice(null, null, null);
            // ApproveRule is cleared with no selection so a reader never sees the reason left from
            // a previously selected bill.
            ApproveRule = null;
            return;
        }

        // A Pending bill with a document is the one state Approve can clear; any
        // other non-Pending bill answers for itself. No document is the gate.
        ApproveRule = bill.Status != BillStatus.Pending
            ? "Already " + BillWords.Of(bill.Status).ToLowerInvariant() + "."
            : bill.HasDocument
                ? null
                : "Attach the bill document first — an approval says someone read it.";

        _frame.ShowBlade(bill.Number, BillWords.Of(bill.Status),
            $"{bill.VendorLabel} · {bill.Due:d MMM yyyy} · {bill.DueIn(_today)}");

        _frame.ShowSections(
        [
            ("Vendor", bill.VendorLabel),
            ("Kind", BillWords.Of(bill.Kind)),
            ("Due", $"{bill.Due:d MMM yyyy} · {bill.DueIn(_today)}"),
            ("Amount", bill.Amount.ToString("N2")),
            ("Document", bill.HasDocument ? "attached" : "none"),
            ("Status", BillWords.Of(bill.Status)),
        ]);

        // No notice: the Approve action disables and carries its reason beneath
        // the command — the one place every screen puts that sentence.
        _frame.ShowNotice(null, null, null);

        var actions = new List<BladeAction>();
        // Attach is offered only while the bill has no document; once attached, the action
        // disappears on the next bind.
        if (!bill.HasDocument) actions.Add(new BladeAction(AttachCommand, "Attach document", true, null, IconGlyph.Attach));
        actions.Add(new BladeAction(ApproveCommand, "Approve", bill.CanApprove, ApproveRule, IconGlyph.Accept));
        actions.Add(new BladeAction(ScheduleCommand, "Schedule", bill.CanSchedule,
            bill.CanSchedule ? null : "A bill is scheduled once it is approved.", IconGlyph.Calendar));
        _frame.ShowActions(actions);
    }

    // ---- Actions ---------------------------------------------------------

    // Approve is discrete and immediate — one bill, one posted entry, no batch —
    // so it goes to the host as a completion toast, like attaching a file, rather
    // than waiting for a trip back to the toolbar (P05/G06).
    private async Task ApproveAsync(BillSummary bill)
    {
        string? refusal = await _service.ApproveAsync(bill).ConfigureAwait(false);
        // A null refusal means success; any refusal text is shown as a warning in place of the
        // success message.
        _host.Notify(refusal ?? bill.Number + " approved.",
            refusal is null ? AccountingNoticeSeverity.Success : AccountingNoticeSeverity.Warning);
        await RequeryAsync().ConfigureAwait(false);
    }

    // Clear every ticked bill in this filtered roster as one run; the outcome
    // carries any refusal, so a mishap speaks through the same channel.
    private async Task CommitPayRunAsync()
    {
        // Ticked numbers not present in the current rows are dropped, so a filter change narrows
        // what the run pays without unticking them.
        var ticked = _rows.Where(b => _ticked.Contains(b.Number)).ToArray();
        PayRunOutcome outcome = await _service.CommitPayRunAsync(ticked).ConfigureAwait(false);
        // The outcome is stored before the notice, so a reader awaiting the Working task sees
        // LastPayRun set even when the run was refused.
        LastPayRun = outcome;
        _host.Notify(LastPayRun.Refusal ?? "Pay run " + LastPayRun.Number + " committed — one bank line.",
            LastPayRun.Refusal is null ? AccountingNoticeSeverity.Success : AccountingNoticeSeverity.Warning);
        await RequeryAsync().ConfigureAwait(false);
    }

    private static string Plural(int rows) => rows == 1 ? "1 bill" : $"{rows:N0} bills";
}
