/*
 * Lists receipts in a grid, shows the selected receipt's totals in a detail blade, and raises
 * requests for a new receipt or a reversal without carrying either out itself. A search raises
 * FilterChanged; RequeryAsync loads the receipt roster for the search text, returns to the Ui
 * dispatcher and calls Show. Show refills the grid, restores the selection by Id, and totals only
 * the receipts that are not reversed in the footer. A grid selection change rebinds the blade
 * before it forwards SelectionChanged. The Reverse action is disabled for a reversed receipt, and
 * ActionInvoked checks that state again before raising ReverseRequested.
 */
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Accounting.Shared;
using Ixrito.Markup;
using SkiaSharp;

namespace Ixrito.Accounting.Settlement;

/// <summary>
/// The Receive Payments page (WP-084): receipts — money that arrived and was allocated to the
/// payer's open invoice lines. The header's primary action asks for a new receipt;
/// the detail shows the totals and the Reverse command.
/// </summary>
public sealed class ReceivePaymentsPage : Grid, ICollapseAware
{
    /// <summary>
    /// ActionInvoked matches the action name against this value.
    /// </summary>
    public const string ReverseCommand = "reverse";

    private readonly MainViewFrame _frame;
    /// <summary>
    /// When null, RequeryAsync does nothing and rows come only from Show.
    /// </summary>
    private readonly SettlementService? _service;
    /// <summary>
    /// Null until the first Show; BindDetail reuses it for the empty blade.
    /// </summary>
    private string? _headerCount;

    public FrameDispatcher? Ui { get; set; }
    /// <summary>
    /// When positive, Layout uses this in place of the bounds width.
    /// </summary>
    public float CollapseWidth { get; set; }

    /// <summary>The user asked for a new receipt.</summary>
    public event Action? CreateRequested;

    /// <summary>The user asked to reverse the selected receipt.</summary>
    public event Action<Receipt>? ReverseRequested;

    /// <summary>
    /// No requery happens here; a listener must call RequeryAsync to apply the search.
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

    public ReceivePaymentsPage(SettlementService? service = null)
    {
        _service = service;

        _filterStrip.Search.Placeholder = "Search receipts…";
        _filterStrip.Search.SearchRequested += _ => FilterChanged?.Invoke();

        // Each selector casts to Receipt, so Items must hold only receipts. The Date column drops
        // the year, while the blade keeps it.
        _grid.Columns.AddRange(
        [
            new()
            {
                Id = "id", Header = "Receipt", Width = GridLength.Pixels(110),
                ValueSelector = o => ((Receipt)o).Id,
            },
            new()
            {
                Id = "org", Header = "Payer",
                ValueSelector = o => ((Receipt)o).OrganizationId,
            },
            new()
            {
                Id = "date", Header = "Date", Width = GridLength.Pixels(100),
                ValueSelector = o => ((Receipt)o).At.ToString("d MMM"),
            },
            new()
            {
                Id = "amount", Header = "Amount", Width = GridLength.Pixels(110),
                ValueSelector = o => ((Receipt)o).Amount.ToString("N2"),
            },
            new()
            {
                Id = "count", Header = "Invoices", Width = GridLength.Pixels(90),
                ValueSelector = o => ((Receipt)o).Allocations
                    .Select(a => a.DocumentId).Distinct().Count().ToString(),
            },
        ]);

        // The blade is rebound before listeners hear of the change.
        _grid.SelectionChanged += _ =>
        {
            BindDetail();
            SelectionChanged?.Invoke();
        };

        _frame = BladeBar.Wrapped(MainViewFrame.Build(_grid, _foot, _filterStrip, registry: null));
        _foot.Grid = _grid;

        // Raised whatever is selected; a new receipt does not depend on the current row.
        _frame.PrimaryInvoked += () => CreateRequested?.Invoke();
        _frame.ActionInvoked += name =>
        {
            // Only a selected receipt that is not reversed is passed on, whether or not the action
            // is enabled.
            if (name == ReverseCommand && Selected is { IsReversed: false } receipt)
                ReverseRequested?.Invoke(receipt);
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
        // When FitRows returns true, the layout runs a second time to measure the changed rows.
        _frame.Frame.ApplyWidth(CollapseWidth > 0 ? CollapseWidth : Bounds.Width);
        base.Layout();
        if (_frame.FitRows()) base.Layout();
    }

    // ---- inspection surface ---------------------------------------------------------

    public MainViewFrame Frame => _frame;
    public DataGrid Grid => _grid;
    public FilterStrip Strip => _filterStrip;

    public Receipt? Selected => _grid.SelectedItem as Receipt;

    /// <summary>
    /// The fetch may resume off the UI thread, and SwitchTo(Ui) moves back before Show edits the
    /// controls.
    /// </summary>
    public async Task RequeryAsync(CancellationToken ct = default)
    {
        if (_service is null) return;
        var rows = await _service.ReceiptRosterAsync(_filterStrip.Search.Text, ct).ConfigureAwait(false);
        await FrameSwitch.SwitchTo(Ui);
        Show(rows);
    }

    public void Show(IReadOnlyList<Receipt> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Set before BindDetail runs below, so the blade shows the new count.
        _headerCount = Plural(rows.Count, "receipt");

        // Captured before Clear. A receipt with the same Id in the new rows is reselected;
        // otherwise the selection becomes null.
        var keep = Selected?.Id;
        _grid.Items.Clear();
        _grid.Items.AddRange(rows);
        _grid.Refresh();
        _grid.SelectedItem = keep is null ? null : rows.FirstOrDefault(r => r.Id == keep);
        _grid.EmptyMessage = ListEmptyState.Sentence(
            "receipts", _filterStrip.Search.Text, null,
            "No receipts yet. New receipt records money that arrived and allocates it to the " +
            "payer's open invoice lines.");
        _grid.FilteredEmptyMessage = "No receipt matches the column filters.";

        // Reversed receipts count in the number but not in the sum: an active 100 and a reversed
        // 40 give "2 receipts" and "100.00 received".
        _foot.Text = ListFoot.Join(
            ListFoot.Count(rows.Count, "receipt", "receipts"),
            $"{rows.Where(r => !r.IsReversed).Sum(r => r.Amount):N2} received");
        _frame.ShowHeader("Receipts", _headerCount, "New receipt");
        BladeEmpty.Recount(_frame, _headerCount);
        _foot.SelectedNoun = "selected";
        BindDetail();
        Layout();
    }

    private void BindDetail()
    {
        // Clears every part of the blade when nothing is selected.
        if (Selected is not { } receipt)
        {
            BladeEmpty.Show(_frame, "Receipts", "receipt", _headerCount);
            _frame.ShowSections();
            _frame.ShowActions();
            _frame.ShowNotice(null, null, null);
            return;
        }

        _frame.ShowBlade(
            receipt.Id,
            badge: receipt.IsReversed ? "Reversed" : null,
            meta: $"{receipt.OrganizationId} · {receipt.At:d MMM yyyy}");
        _frame.ShowSections(
        [
            ("Payer", receipt.OrganizationId),
            ("Received", receipt.At.ToString("d MMM yyyy")),
            ("Bank account", receipt.BankAccountCode),
            ("Amount", receipt.Amount.ToString("N2")),
            ("Allocated", receipt.Allocated.ToString("N2")),
            ("On account", receipt.OnAccount.ToString("N2")),
        ]);
        // For an active receipt the title and message are both null, as in the empty state.
        _frame.ShowNotice(
            receipt.IsReversed ? "Reversed" : null,
            receipt.IsReversed ? "This receipt was reversed. Everything it settled is open again." : null,
            InfoBarSeverity.Warning);
        // The action is enabled only while the receipt is not reversed; AlreadyReversed gives the
        // disabled reason, and null otherwise.
        _frame.ShowActions(
        [
            new BladeAction(ReverseCommand, "Reverse",
                receipt.IsReversed is false,
                SettlementText.AlreadyReversed(receipt.IsReversed), IconGlyph.ArrowUndo),
        ]);
    }

    /// <summary>
    /// Adds a plain "s": 1 gives "1 receipt", and 1200 gives "1,200 receipts". SendPaymentsPage
    /// calls it too, so it suits only nouns with a regular plural.
    /// </summary>
    internal static string Plural(int rows, string noun) => rows == 1 ? $"1 {noun}" : $"{rows:N0} {noun}s";
}
