/*
 * Lists invoices in a data grid inside a wrapped main view frame, with a status and search filter
 * strip above and a foot strip below, and shows a detail blade for the selected row. RequeryAsync
 * reads the roster and totals off the UI thread, switches to the Ui dispatcher and hands them to
 * Show, which rebinds the grid, restores the selection by number and refreshes the band and the
 * blade. Selecting a row runs BindDetail, which gates each blade action through InvoiceService's
 * state checks and starts a line read cached in _lines. Ticks are mirrored into _ticked for the
 * foot band and the bulk actions. Each blade or foot action is gated again when it fires, reported
 * through Working, confirmed and announced through the host, then followed by a requery or the
 * Deleted event; Ui must be set before any of these run.
 */
using System.Globalization;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Documents;

/// <summary>
/// Invoices — the blade list page with its detail, master-detail at width.
/// </summary>
public sealed class InvoicesPage : Grid, ICollapseAware
{
    /// <summary>The frame action that records a payment — one catalog, never two.</summary>
    public const string RecordPaymentCommand = "recordPayment";
    /// <summary>The frame action that edits the open invoice.</summary>
    public const string EditCommand = "edit";
    /// <summary>The frame action that voids an unpaid invoice.</summary>
    public const string VoidCommand = "void";
    /// <summary>The frame action that sends the open invoice.</summary>
    public const string SendCommand = "send";
    /// <summary>The foot's set action that sends every draft; the nav registry routes it.</summary>
    public const string SendSetAction = "send";
    /// <summary>The foot's set delete action.</summary>
    public const string DeleteCommand = "delete";
    /// <summary>The line grid's still-loading note, which the eager section rebind replaces.</summary>
    public const string ReadingLines = "Reading the lines…";

    private readonly InvoiceService _service;
    private readonly IAccountingHostServices _host;
    private readonly DateOnly _today;
    private readonly MainViewFrame _frame;
    /// <summary>
    /// Header count text such as "3 invoices"; null until the first Show, and shared by the header
    /// and the empty blade.
    /// </summary>
    private string _headerCount;
    /// <summary>
    /// Null until the first Show; BindBand blanks the foot while it is null.
    /// </summary>
    private InvoiceTotals _totals;
    /// <summary>
    /// The last bound roster; BindBand sums the outstanding amounts of ticked numbers from it.
    /// </summary>
    private IReadOnlyList<InvoiceSummary> _rows = [];
    /// <summary>
    /// Ticked invoice numbers, which may include numbers Tick added for rows not currently in the
    /// grid.
    /// </summary>
    private readonly HashSet<string> _ticked = new();
    /// <summary>
    /// Lines per invoice number, filled by ReadLinesAsync and emptied on every Show so lines are
    /// read again after a requery.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<DocumentLine>> _lines = new(StringComparer.Ordinal);

    /// <summary>The UI dispatcher; assigned once, before first requery.</summary>
    public FrameDispatcher Ui { get; set; }

    /// <summary>The content slot's presented width, or 0; the layout reflows at collapse cells.</summary>
    public float CollapseWidth { get; set; }

    /// <summary>The numbers of the ticked invoices.</summary>
    public IReadOnlyCollection<string> Ticked => _ticked;

    /// <summary>The band's two lines.</summary>
    public string BandText => _foot.Text;

    /// <summary>Whether record payment is in the rendered action rail — follows the invoice's rights.</summary>
    public bool ShowsRecordPayment
    {
        get
        {
            // True only when the frame has a blade action bar and one of its primary items carries
            // the record-payment name.
            var bar = _frame.BladeActions;
            return bar is not null && bar.PrimaryItems.Any(i => i.Name == RecordPaymentCommand);
        }
    }

    /// <summary>Fired after a delete removed invoices.</summary>
    public event Action Deleted;

    /// <summary>Edit's refusal wording for the open blade.</summary>
    public string EditRule { get; private set; }

    private readonly FilterStrip _filterStrip = new();

    /// <summary>Fires when another page is requested.</summary>
    public event Action<AccountingDestination> NavigationRequested;

    /// <summary>Raised by the blade's new action.</summary>
    public event Action CreateRequested;

    /// <summary>Raised by the edit action with the open invoice.</summary>
    public event Action<InvoiceSummary> EditRequested;

    /// <summary>Raised with each background task the page starts.</summary>
    public event Action<Task> Working;

    /// <summary>Raised when the foot's send-all action fires — the host's send runs the selection.</summary>
    public event Action BulkSendRequested;

    /// <summary>Raised when the status filter or the search changes.</summary>
    public event Action FilterChanged;

    /// <summary>Fired when the opened invoice changes.</summary>
    public event Action SelectionChanged;

    private readonly DataGrid _grid = new()
    {
        WidthUnit = SizeUnit.Star, HeightUnit = SizeUnit.Star,
        Bounds = SKRect.Create(0, 0, 100, 100),
    };

    /// <summary>
    /// The foot has a fixed 34-pixel height; its width comes from layout.
    /// </summary>
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, 34) };

    /// <param name="today">The book's date, explicit for tests.</param>
    public InvoicesPage(InvoiceService service, IAccountingHostServices host, DateOnly today)
    {
        _service = service; _host = host; _today = today;
        // Segment order must match the InvoiceFilter values, because RequeryAsync casts the
        // selected index straight to the enum.
        _filterStrip.Segments.Items.AddRange(["All", "Draft", "Sent", "Overdue", "Paid"]);
        _filterStrip.Segments.SelectedIndex = 0;
        // Segment changes and search submits only raise FilterChanged; the page does not requery
        // itself, so the listener must.
        _filterStrip.Segments.SelectionChanged += _ => FilterChanged?.Invoke();
        _filterStrip.Search.Placeholder = "Search invoices…";
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();
        // Dates show as day and short month, and amounts use N2 in the current culture. The status
        // chip is computed against the constructor's date, not the clock.
        _grid.Columns.AddRange([
            new DataGridColumn { Id = "number", Header = "Number", Width = GridLength.Pixels(110), ValueSelector = o => ((InvoiceSummary)o).Number },
            new DataGridColumn { Id = "customer", Header = "Customer", ValueSelector = o => ((InvoiceSummary)o).CustomerLabel },
            new DataGridColumn
            {
                Id = "issued", Header = "Issued", Width = GridLength.Pixels(96),
                ValueSelector = o => ((InvoiceSummary)o).Issued.ToString("d MMM"),
            },
            new DataGridColumn
            {
                Id = "due", Header = "Due", Width = GridLength.Pixels(96),
                ValueSelector = o => ((InvoiceSummary)o).Due.ToString("d MMM"),
            },
            new DataGridColumn
            {
                Id = "amount", Header = "Amount", Width = GridLength.Pixels(110),
                ValueSelector = o => ((InvoiceSummary)o).Amount.ToString("N2"),
            },
            new DataGridColumn
            {
                Id = "outstanding", Header = "Outstanding", Width = GridLength.Pixels(110),
                ValueSelector = o => ((InvoiceSummary)o).Outstanding.ToString("N2"),
            },
            new DataGridColumn
            {
                Id = "status", Header = "Status", Width = GridLength.Pixels(96),
                ValueSelector = o => ((InvoiceSummary)o).Chip(today),
            },
        ]);
        // The blade is rebound before SelectionChanged fires, so listeners already see the new
        // EditRule and RuleNote.
        _grid.SelectionChanged += _ => { BindDetail(); SelectionChanged?.Invoke(); };
        _grid.CanTick = true;
        _grid.TicksChanged += () =>
        {
            // Rebuilt from the grid's ticked rows, which drops any numbers Tick added for rows
            // outside the grid.
            _ticked.Clear();
            foreach (var invoice in _grid.TickedItems.Cast<InvoiceSummary>())
            {
                _ticked.Add(invoice.Number);
            }

            BindBand();
            Layout();
        };
        // Only draft rows count toward the Send set action.
        _foot.AddSetAction(
            SendSetAction,
            "Send",
            row => ((InvoiceSummary)row).Status == InvoiceStatus.Draft);
        // Delete eligibility uses the same gate as the blade's Delete action.
        _foot.DeleteEligible = row => InvoiceService.DeleteState((InvoiceSummary)row).Enabled;
        _foot.BulkInvoked += (name, rows) =>
        {
            // The rows passed are ignored for send; the BulkSendRequested handler decides what to
            // send.
            if (name == SendSetAction)
            {
                BulkSendRequested?.Invoke();
                return;
            }

            if (name == DeleteCommand)
            {
                // The rows are copied into an array before the async delete starts, so later tick
                // changes do not alter the batch.
                Working?.Invoke(DeleteTickedAsync([.. rows.Cast<InvoiceSummary>()]));
            }
        };
        _frame = BladeBar.Wrapped(MainViewFrame.Build(_grid, _foot, _filterStrip));
        // The foot gets the grid only after the frame is built around it.
        _foot.Grid = _grid;
        _frame.PrimaryInvoked += () => CreateRequested?.Invoke();
        _frame.ActionInvoked += name =>
        {
            // Actions need an open invoice; with none selected, any action name is ignored.
            var current = Selected;
            if (current is null)
            {
                return;
            }

            // Each gate is checked again here because the invoice may have changed since the rail
            // was drawn; a disabled gate or an unknown name does nothing.
            switch (name)
            {
                case RecordPaymentCommand when InvoiceService.RecordPaymentState(current).Enabled:
                    Working?.Invoke(RecordPaymentAsync(current));
                    break;
                case EditCommand when InvoiceService.EditState(current).Enabled:
                    EditRequested?.Invoke(current);
                    break;
                case VoidCommand when InvoiceService.VoidState(current).Enabled:
                    Working?.Invoke(VoidAsync(current));
                    break;
                case DeleteCommand when InvoiceService.DeleteState(current).Enabled:
                    Working?.Invoke(DeleteAsync(current));
                    break;
                case SendCommand when InvoiceService.SendState(current).Enabled:
                    Working?.Invoke(SendAsync(current));
                    break;
            }
        };
        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        // The page is a single star-sized cell that holds the frame's root.
        Add(_frame.Root, 0, 0);
        // With no rows yet, this shows the empty blade.
        BindDetail();
    }

    /// <summary>Commits a layout reflow before any blade paints — the pane controllers ask.</summary>
    public override void Layout()
    {
        // CollapseWidth wins when positive; for example, with 0 and bounds 800 wide, the frame
        // reflows at 800.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        // A second layout pass runs only when FitRows reports that it changed the rows.
        if (_frame.FitRows())
        {
            base.Layout();
        }
    }

    /// <summary>The registered page frame.</summary>
    public MainViewFrame Frame => _frame;

    /// <summary>The data grid.</summary>
    public DataGrid Grid => _grid;

    /// <summary>The filter strip.</summary>
    public FilterStrip Strip => _filterStrip;

    /// <summary>The status filter segment, addressable for tests.</summary>
    public SegmentedControl Filter => _filterStrip.Segments;

    /// <summary>Re-reads the roster off-thread and binds on the caller's; safe from anywhere.</summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        // Clamping maps a missing selection (-1) to 0, the index of "All", and caps the index at
        // 4, the index of "Paid".
        var filter = (InvoiceFilter)Math.Clamp(Filter.SelectedIndex, 0, 4);
        // ConfigureAwait(false) lets both reads continue off the UI thread; the totals read does
        // not take the filter or the search.
        var rows = await _service.RosterAsync(filter, _filterStrip.Search.Text, _today, ct)
            .ConfigureAwait(false);
        var totals = await _service.TotalsAsync(ct).ConfigureAwait(false);
        // Show touches controls, so the continuation must be back on the Ui dispatcher first.
        await FrameSwitch.SwitchTo(Ui);
        Show(rows, totals);
    }

    /// <summary>The row the blade opens; null when none is selected.</summary>
    public InvoiceSummary Selected => _grid.SelectedItem as InvoiceSummary;

    /// <summary>Binds rows and totals; keeps the selection when the row is still present.</summary>
    public void Show(IReadOnlyList<InvoiceSummary> rows, InvoiceTotals totals)
    {
        ArgumentNullException.ThrowIfNull(rows);
        _headerCount = Plural(rows.Count);
        _rows = rows;
        _totals = totals;
        // The cache is cleared before BindDetail so the selected invoice's lines are read fresh.
        _lines.Clear();
        // The selected number is taken before Items.Clear, which would lose the selection.
        var keep = Selected?.Number;
        _grid.Items.Clear();
        _grid.Items.AddRange(rows);
        _grid.Refresh();
        // The selection is matched by number because the new rows are new objects; if that number
        // is gone, nothing stays selected.
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(r => r.Number == keep);
        // A status filter adds its own sentence; for example, index 3 gives "No overdue
        // invoices.", and index 0 gives none.
        _grid.EmptyMessage = ListEmptyState.Sentence(
            "invoices",
            _filterStrip.Search.Text,
            Filter.SelectedIndex > 0 ? $"No {_filterStrip.Segments.Items[Filter.SelectedIndex].ToLowerInvariant()} invoices." : null,
            "No invoices yet. New invoice raises a draft, and nothing posts until it is sent.");
        _grid.FilteredEmptyMessage = "No invoice matches the column filters.";
        _frame.ShowHeader("Invoices", _headerCount, "New invoice");
        BladeEmpty.Recount(_frame, _headerCount);
        BindBand();
        BindDetail();
        Layout();
    }

    /// <summary>Ticks or unticks one row from the books list's Select column.</summary>
    public void Tick(string number, bool ticked)
    {
        // A row that is in the grid is ticked through the grid, whose tick event rebuilds _ticked
        // and the band.
        var row = _grid.Items.OfType<InvoiceSummary>().FirstOrDefault(r => r.Number == number);
        if (row is not null)
        {
            _grid.SetTicked(row, ticked);
            return;
        }

        // Numbers not in the grid are kept in _ticked directly, until the next grid tick change
        // rebuilds the set.
        if (ticked)
        {
            _ticked.Add(number);
        }
        else
        {
            _ticked.Remove(number);
        }

        BindBand();
        Layout();
    }

    private void BindBand()
    {
        var totals = _totals;
        if (totals is null)
        {
            _foot.Text = "";
            _foot.SelectedCount = 0;
            return;
        }

        // For example, two ticked rows with 100 and 50.25 outstanding give "2 selected · 150.25
        // outstanding". A ticked number missing from _rows still counts but adds nothing to the
        // sum.
        if (_ticked.Count > 0)
        {
            var selected = _rows.Where(r => _ticked.Contains(r.Number)).Sum(r => r.Outstanding);
            _foot.Text = $"{_ticked.Count} selected · {selected:N2} outstanding";
            _foot.SelectedCount = _ticked.Count;
            return;
        }

        // With nothing ticked, the band shows the book-wide totals.
        _foot.Text = $"{totals.Outstanding:N2} outstanding · {totals.OverdueCount} overdue ({totals.OverdueValue:N2})";
        _foot.SelectedCount = 0;
    }

    /// <summary>
    /// Rebinds the blade from the selection — values plus states the of-the-moment
    /// gate recomputes; the read of an unknown selection reveals nothing.
    /// </summary>
    private void BindDetail()
    {
        // With no selection, the blade shows the view contract's empty state, and sections,
        // actions, the notice and both rule texts are cleared.
        if (Selected is not { } invoice)
        {
            BladeEmpty.Show(_frame, ViewContract.Value, _headerCount);
            _frame.ShowSections(Array.Empty<(string, string)>());
            _frame.ShowActions(Array.Empty<(string, string, bool)>());
            _frame.ShowNotice(null, null);
            RuleNote = null;
            EditRule = null;
            return;
        }

        var (editable, editRule) = InvoiceService.EditState(invoice);
        EditRule = editRule;
        _frame.ShowBlade(invoice.Number, invoice.Chip(_today),
            $"{invoice.CustomerLabel} · issued {invoice.Issued:d MMM yyyy} · due {invoice.Due:d MMM yyyy}");
        _frame.ShowSections(Sections(invoice));
        // A line read starts only when the cache has no entry for this number; until it finishes,
        // the section shows ReadingLines.
        if (!_lines.ContainsKey(invoice.Number))
        {
            var reading = ReadLinesAsync(invoice.Number);
            Working?.Invoke(reading);
        }

        _frame.ShowNotice(null, null);
        var actions = new List<BladeAction>
        {
            new(EditCommand, "Edit", editable, editRule, IconGlyph.Edit),
        };
        var (payable, payRule) = InvoiceService.RecordPaymentState(invoice);
        actions.Add(new BladeAction(RecordPaymentCommand, "Record payment", payable, payRule, IconGlyph.Mail));
        var (sendable, sendRule) = InvoiceService.SendState(invoice);
        // A sent invoice's send action is labelled "Resend".
        actions.Add(new BladeAction(SendCommand, invoice.Status == InvoiceStatus.Sent ? "Resend" : "Send", sendable, sendRule, IconGlyph.Accept));
        var (voidable, voidRule) = InvoiceService.VoidState(invoice);
        var (deletable, deleteRule) = InvoiceService.DeleteState(invoice);
        actions.Add(new BladeAction(VoidCommand, "Void", voidable, voidRule, IconGlyph.Cancel));
        actions.Add(new BladeAction(DeleteCommand, "Delete", deletable, deleteRule, IconGlyph.Delete));
        _frame.ShowActions(actions);
        // This is the rule of the first disabled action, in the order Edit, Record payment, Send,
        // Void, Delete, that has wording; it is null when none does.
        RuleNote = actions.FirstOrDefault(a => !a.Enabled && !string.IsNullOrEmpty(a.Rule))?.Rule;
    }

    /// <summary>The pure sections for one invoice — the money and its lines.</summary>
    private IReadOnlyList<BladeSection> Sections(InvoiceSummary invoice)
    {
        // Until the lines are cached, the section has no rows and its note reads "Reading the
        // lines…"; once they are cached, an empty list reads "No lines.".
        var loaded = _lines.TryGetValue(invoice.Number, out var doc);
        return
        [
            new BladeSection("Lines", BladeSectionKind.Rows, true)
            {
                // A charge code is appended to the description only when it is non-empty.
                // Quantities use invariant "0.##", so 2.5 shows as "2.5" and 3 as "3".
                Columns = ["Line and code", "Quantity", "Amount"],
                Rows = loaded
                    ? doc!.Select(l => (IReadOnlyList<string>)[
                        l.ChargeCodeId is { Length: > 0 } code ? $"{l.Description} · {code}" : l.Description,
                        l.Quantity.ToString("0.##", CultureInfo.InvariantCulture), l.Amount.ToString("N2")]).ToArray()
                    : [],
                EmptyNote = loaded ? "No lines." : ReadingLines,
            },
            new BladeSection("Totals", BladeSectionKind.Pairs, true)
            {
                Pairs =
                [
                    new BladePair("Amount", invoice.Amount.ToString("N2")),
                    new BladePair("Paid", Math.Max(0m, invoice.Amount - invoice.Outstanding).ToString("N2"), Derived: true),
                    new BladePair("Outstanding", invoice.Outstanding.ToString("N2")),
                ],
            },
        ];
    }

    /// <summary>Reads one invoice's lines off-thread and rebinds the section when still selected.</summary>
    private async Task ReadLinesAsync(string number)
    {
        // This continues off the UI thread; the cache and the blade are only touched after the
        // switch back.
        var detail = await _service.OpenAsync(number).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        _lines[number] = detail.Lines;
        // The sections are rebound only if this invoice is still open; otherwise the lines just
        // wait in the cache.
        if (Selected?.Number == number)
        {
            _frame.ShowSections(Sections(Selected));
        }
    }

    /// <summary>
    /// The view contract is loaded on first use, when the empty blade is first shown.
    /// </summary>
    private static readonly Lazy<MainViewContract> ViewContract = new(()
        => AccountingContracts.View("invoices.view.json"));

    /// <summary>The firm rule's wording when an action is switched off, else null.</summary>
    public string RuleNote { get; private set; }

    /// <summary>Asks the host to open another page.</summary>
    public void Request(AccountingModuleId module, string key = null)
        => NavigationRequested?.Invoke(new AccountingDestination(module, key));

    private async Task RecordPaymentAsync(InvoiceSummary invoice)
    {
        // The payment recorded is the row's full outstanding amount, as it was when the action
        // fired.
        var detail = await _service.RecordPaymentAsync(invoice.Number, invoice.Outstanding)
            .ConfigureAwait(false);
        _host.Notify($"{detail.Summary.Number} marked {detail.Summary.Status}.");
        // A requery follows the notice so the row, the totals and the blade show the new status.
        await RequeryAsync().ConfigureAwait(false);
    }

    /// <summary>The invoices ticked on the books list; nothing ticked, nothing runs.</summary>
    public async Task SendTickedAsync(CancellationToken ct = default)
    {
        if (_ticked.Count == 0)
        {
            return;
        }

        // Numbers are sent in ordinal order, from a snapshot of the ticked set.
        var result = await _service.SendEachAsync(_ticked.Order(StringComparer.Ordinal).ToArray(), ct)
            .ConfigureAwait(false);
        var sent = result.Sent.Count == 1 ? "1 invoice sent" : $"{result.Sent.Count} invoices sent";
        // Any refusal turns the notice into a warning that lists each refused number with its
        // reason after the sent count.
        _host.Notify(result.Refused.Count == 0
            ? $"{sent}."
            : $"{sent}; {result.Refused.Count} not sent — "
                + string.Join("; ", result.Refused.Select(r => $"{r.Number}: {r.Reason}")),
            result.Refused.Count == 0 ? AccountingNoticeSeverity.Info : AccountingNoticeSeverity.Warning);
        await RequeryAsync(ct).ConfigureAwait(false);
    }

    private async Task SendAsync(InvoiceSummary invoice)
    {
        var result = await _service.SendAsync(invoice.Number).ConfigureAwait(false);
        _host.Notify(result.Outcome.Accepted
                ? $"{invoice.Number} sent to {result.Invoice.Delivery?.To}."
                : $"{invoice.Number} was not sent: {result.Outcome.Detail}",
            result.Outcome.Accepted ? AccountingNoticeSeverity.Info : AccountingNoticeSeverity.Warning);
        await RequeryAsync().ConfigureAwait(false);
    }

    private async Task DeleteTickedAsync(IReadOnlyList<InvoiceSummary> drafts)
    {
        // One draft is named by its number; otherwise the prompt says, for example, "3 drafts".
        var noun = drafts.Count == 1 ? (drafts[0].Number ?? "") : $"{drafts.Count} drafts";
        if (!await _host.ConfirmAsync($"Delete {noun}?", "A draft was never sent, so nothing keeps its number. This cannot be undone.", "Delete")
                .ConfigureAwait(false))
        {
            return;
        }

        var refused = new List<string>();
        // Drafts are deleted one at a time, and a refusal does not stop the rest of the batch.
        foreach (var draft in drafts)
        {
            var refusal = await _service.DeleteAsync(draft.Number).ConfigureAwait(false);
            if (refusal is not null)
            {
                refused.Add($"{draft.Number}: {refusal}");
            }
        }
        // Clearing the ticks and raising Deleted touch the UI, so they run after the switch; this
        // method does not requery.
        await FrameSwitch.SwitchTo(Ui);
        _host.Notify(
            refused.Count == 0 ? $"Deleted {noun}." : "Not deleted — " + string.Join("; ", refused),
            refused.Count == 0 ? AccountingNoticeSeverity.Info : AccountingNoticeSeverity.Warning);
        _grid.ClearTicks();
        Deleted?.Invoke();
    }

    private async Task DeleteAsync(InvoiceSummary invoice)
    {
        // Declining the confirmation leaves everything untouched.
        if (!await _host.ConfirmAsync($"Delete {invoice.Number}?", "A draft was never sent, so nothing keeps its number. This cannot be undone.", "Delete")
                .ConfigureAwait(false))
        {
            return;
        }

        var refusal = await _service.DeleteAsync(invoice.Number).ConfigureAwait(false);
        // A refusal returns before Deleted, so listeners react only to a real delete.
        if (refusal is not null)
        {
            _host.Notify($"{invoice.Number} was not deleted: {refusal}", AccountingNoticeSeverity.Warning);
            return;
        }

        _host.Notify($"{invoice.Number} deleted.");
        await FrameSwitch.SwitchTo(Ui);
        Deleted?.Invoke();
    }

    private async Task VoidAsync(InvoiceSummary invoice)
    {
        // Voiding is confirmed first; the prompt says the number stays in the ledger.
        var confirmed = await _host.ConfirmAsync(
            $"Void this invoice?",
            $"{invoice.Number} keeps its number and stays in the ledger.",
            "Void").ConfigureAwait(false);
        if (!confirmed)
        {
            return;
        }

        var result = await _service.VoidAsync(invoice.Number).ConfigureAwait(false);
        if (result.Refusal is not null)
        {
            _host.Notify(result.Refusal, AccountingNoticeSeverity.Warning);
        }
        // The requery runs whether or not the void was refused.
        await RequeryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// N0 adds group separators, so 1234 rows read "1,234 invoices" in cultures that use commas.
    /// </summary>
    private static string Plural(int rows) => rows == 1 ? "1 invoice" : $"{rows:N0} invoices";
}
