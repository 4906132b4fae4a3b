/*
 * Lists outgoing payments in a grid, shows the selected payment's totals in a detail blade, and
 * raises requests for a new payment or a reversal for others to carry out. A search raises
 * FilterChanged; RequeryAsync loads the payment roster for the search text, returns to the Ui
 * dispatcher and calls Show. Show refills the grid, restores the selection by Id, and sums only
 * the payments that are not reversed in the footer. SettlementText holds the disabled-reason
 * wording used by both this page and the receipts page.
 */
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Settlement;

/// <summary>
/// The Send Payments page (WP-084): payments — money that left and was allocated to the
/// vendor's approved bill lines. The header's primary action asks for a new payment;
/// the detail shows the totals and the Reverse command.
/// </summary>
public sealed class SendPaymentsPage : Grid, ICollapseAware
{
    /// <summary>
    /// ActionInvoked matches the blade action name against this value.
    /// </summary>
    public const string ReverseCommand = "reverse";

    private readonly MainViewFrame _frame;
    /// <summary>
    /// When null, RequeryAsync returns at once and only Show fills the grid.
    /// </summary>
    private readonly SettlementService? _service;
    /// <summary>
    /// Null until Show first runs; the empty blade reuses it.
    /// </summary>
    private string? _headerCount;

    public FrameDispatcher? Ui { get; set; }
    public float CollapseWidth { get; set; }

    /// <summary>
    /// Raised from the header's primary action, whatever row is selected.
    /// </summary>
    public event Action? CreateRequested;
    /// <summary>
    /// Carries the selected payment, and only one that is not yet reversed.
    /// </summary>
    public event Action<Payment>? ReverseRequested;
    /// <summary>
    /// Raised on a search; nothing requeries until a listener calls RequeryAsync.
    /// </summary>
    public event Action? FilterChanged;
    public event Action? SelectionChanged;

    private readonly FilterStrip _filterStrip = new();
    private readonly DataGrid _grid = new()
    {
        WidthUnit = SizeUnit.Percent,
        HeightUnit = SizeUnit.Percent,
        Bounds = SKRect.Create(0, 0, 100, 100),
    };
    private readonly FootStrip _foot = new() { Bounds = SKRect.Create(0, 0, 0, FootStrip.Height) };

    public SendPaymentsPage(SettlementService? service = null)
    {
        _service = service;

        _filterStrip.Search.Placeholder = "Search payments…";
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();

        // Each selector casts to Payment, so Items must hold only payments; amounts use "N2".
        _grid.Columns.AddRange(
        [
            new()
            {
                Id = "id", Header = "Payment", Width = GridLength.Pixels(110),
                ValueSelector = o => ((Payment)o).Id,
            },
            new()
            {
                Id = "org", Header = "Payee",
                ValueSelector = o => ((Payment)o).OrganizationId,
            },
            new()
            {
                Id = "date", Header = "Date", Width = GridLength.Pixels(100),
                ValueSelector = o => ((Payment)o).At.ToString("d MMM"),
            },
            new()
            {
                Id = "amount", Header = "Amount", Width = GridLength.Pixels(110),
                ValueSelector = o => ((Payment)o).Amount.ToString("N2"),
            },
            new()
            {
                Id = "count", Header = "Bills", Width = GridLength.Pixels(80),
                ValueSelector = o => ((Payment)o).Allocations
                    .Select(a => a.DocumentId).Distinct().Count().ToString(),
            },
        ]);

        // The blade is rebound first, so listeners see the new detail.
        _grid.SelectionChanged += _ =>
        {
            BindDetail();
            SelectionChanged?.Invoke();
        };

        _frame = BladeBar.Wrapped(MainViewFrame.Build(_grid, _foot, _filterStrip, registry: null));
        _foot.Grid = _grid;

        _frame.PrimaryInvoked += () => CreateRequested?.Invoke();
        _frame.ActionInvoked += name =>
        {
            // Re-checks the selection, so a reversed payment or an empty selection raises nothing.
            if (name == ReverseCommand && Selected is { IsReversed: false } payment)
                ReverseRequested?.Invoke(payment);
        };

        RowSpacing = 0;
        ColumnSpacing = 0;
        Rows.Add(GridLength.Star(1));
        Columns.Add(GridLength.Star(1));
        Add(_frame.Root, 0, 0);
        BindDetail();
    }

    public override void Layout()
    {
        // When FitRows returns true, the layout runs again to measure the changed rows.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        if (_frame.FitRows()) base.Layout();
    }

    // ---- inspection surface ---------------------------------------------------------

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;

    public Payment? Selected => _grid.SelectedItem as Payment;

    /// <summary>
    /// After ConfigureAwait(false), SwitchTo(Ui) returns to the UI dispatcher before Show edits the
    /// controls.
    /// </summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        if (_service is null) return;
        var rows = await _service.PaymentRosterAsync(_filterStrip.Search.Text, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    public void Show(IReadOnlyList<Payment> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Reuses the receipts page's helper: 1 gives "1 payment", and 3 gives "3 payments".
        _headerCount = ReceivePaymentsPage.Plural(rows.Count, "payment");

        // Captured before Clear; it is reselected by Id if present in the new rows, and the
        // selection is cleared otherwise.
        var keep = Selected?.Id;
        _grid.Items.Clear();
        _grid.Items.AddRange(rows);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(p => p.Id == keep);
        _grid.EmptyMessage = ListEmptyState.Sentence(
            "payments", _filterStrip.Search.Text, null,
            "No payments yet. New payment records money sent and allocates it to the vendor's " +
            "approved bill lines.");
        _grid.FilteredEmptyMessage = "No payment matches the column filters.";

        // Reversed payments are counted but not summed: an active 250 and a reversed 80 give "2
        // payments" and "250.00 sent".
        _foot.Text = ListFoot.Join(
            ListFoot.Count(rows.Count, "payment", "payments"),
            $"{rows.Where(p => !p.IsReversed).Sum(p => p.Amount):N2} sent");
        _frame.ShowHeader("Payments", _headerCount, "New payment");
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.SelectedNoun = "selected";
        // Runs after the reselect, so the blade matches the surviving selection.
        BindDetail();
        Layout();
    }

    private void BindDetail()
    {
        // When nothing is selected, the sections, actions and notice are emptied.
        if (Selected is not { } payment)
        {
            BladeEmpty.Show(_frame, "Payments", "payment", _headerCount);
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice(null, null, null);
            return;
        }

        // The blade keeps the year in the date, although the grid's Date column drops it.
        _frame.ShowBlade(
            payment.Id,
            badge: payment.IsReversed ? "Reversed" : null,
            meta: $"{payment.OrganizationId} · {payment.At:d MMM yyyy}");
        _frame.ShowSections(
        [
            ("Payee", payment.OrganizationId),
            ("Paid", payment.At.ToString("d MMM yyyy")),
            ("Bank account", payment.BankAccountCode),
            ("Amount", payment.Amount.ToString("N2")),
            ("Allocated", payment.Allocated.ToString("N2")),
            ("On account", payment.OnAccount.ToString("N2")),
        ]);
        // Both texts are null for an active payment, as in the empty state.
        _frame.ShowNotice(
            payment.IsReversed ? "Reversed" : null,
            payment.IsReversed ? "This payment was reversed. Every bill it settled is open again." : null,
            InfoBarSeverity.Warning);
        // The action is enabled only while the payment is not reversed, and AlreadyReversed
        // supplies the reason when it is disabled.
        _frame.ShowActions(
        [
            new BladeAction(ReverseCommand, "Reverse",
                payment.IsReversed is false,
                SettlementText.AlreadyReversed(payment.IsReversed), IconGlyph.ArrowUndo),
        ]);
    }
}

/// <summary>Shared wording, kept in one place.</summary>
internal static class SettlementText
{
    /// <summary>
    /// Returns the refusal text only for a reversed document and null otherwise, so it can stand
    /// directly as a BladeAction's disabled reason.
    /// </summary>
    public static string? AlreadyReversed(bool isReversed) =>
        isReversed ? "Already reversed — a reversal cannot itself be reversed." : null;
}
