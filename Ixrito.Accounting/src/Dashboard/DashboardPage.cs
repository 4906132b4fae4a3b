using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Shared;
using Ixrito.Charts;
using SkiaSharp;

namespace Ixrito.Accounting.Dashboard;

/// <summary>
/// The first page. Everything arrives already interpreted and the page only decides layout.
/// All controls exist up front and <see cref="Show"/> reuses them.
///
/// It draws nothing of meaning of its own. A tile is the shared vocabulary's; a chart is charts';
/// a row leaves through the same navigator every other module uses. The breakpoints below are
/// about arrangement and nothing else.
/// </summary>
public sealed class DashboardPage : Panel, ICollapseAware
{
    // Thresholds are against available width, not a device class.
    public const float FourAcrossAbove = 1480;
    public const float TwoByTwoAbove = 1100;
    public const float TilesStackBelow = 900;
    /// <summary>A recommended chart height.</summary>
    public const float ChartHeight = 170;

    /// <summary>The vertical rhythm: section → title → chart → basis line.</summary>
    public const float CardPad = 14;

    private const float Inset = 16;
    private const float Gap = 12;
    private const float HeaderHeight = 44;
    private const float TileHeight = 96;
    private const float ControlHeight = 28;
    private const float AttentionRowHeight = 30;
    /// <summary>Shown in full — a first page that hides what is wrong lies.</summary>
    public const string UnreadableTitle = "The book could not be read.";

    private readonly TextBlock _heading = new() { FontSize = CardPad + 1 };
    private readonly TextBlock _subhead = new() { FontSize = 12 };

    public Tile CashTile { get; } = new();
    public Tile ReceivableTile { get; } = new();
    public Tile PayableTile { get; } = new();
    public Tile NetIncomeTile { get; } = new();
    public ComboBox Period { get; } = new();
    public SplitButton New { get; } = new() { Text = "New invoice" };
    public InfoBar Unbalanced { get; } = new()
    {
        Severity = InfoBarSeverity.Warning,
        WrapMessage = true,
        IsClosable = false,
    };
    public Button OpenUnbalanced { get; } = new() { Text = "Open the entry", Variant = ButtonVariant.Secondary };
    public SegmentedControl AttentionFilter { get; } = new();
    public BarChart Trend { get; } = new();
    public DataGrid Activity { get; } = new();
    public Button PickLedger { get; } = new() { Text = "Choose a sample ledger" };
    public Button Retry { get; } = new() { Text = "Try again", Variant = ButtonVariant.Primary };

    private readonly TextBlock _unreadableTitle = new() { FontSize = CardPad, Bold = true, Text = UnreadableTitle };
    private readonly TextBlock _unreadableDetail = new() { FontSize = 13 };
    private readonly List<Button> _attentionRows = new();
    private readonly TextBlock _trendCaption = new() { FontSize = 11 };

    private IReadOnlyList<AttentionItem> _visibleAttention = Array.Empty<AttentionItem>();

    private readonly IAccountingNavigator _navigator;
    private readonly IAccountingHostServices _host;
    private DashboardSnapshot? _snapshot;
    private bool _filling;

    public DashboardPage(IAccountingNavigator navigator, IAccountingHostServices host)
    {
        _navigator = navigator;
        _host = host;
        _heading.Text = "Dashboard";
        AttentionFilter.Items.AddRange(["All", "Invoices", "Bills", "Reconcile", "Journal"]);
        AttentionFilter.SelectedIndex = 0;
        AttentionFilter.SelectionChanged += _ => ApplyAttentionFilter();
        Period.SelectionChanged += _ => { if (!_filling) RebindPeriod(); };

        CashTile.Clicked += () => _ = Go(AccountingModuleId.RecordPayments);
        ReceivableTile.Clicked += () => _ = Go(AccountingModuleId.RecordIncome);
        PayableTile.Clicked += () => _ = Go(AccountingModuleId.RecordPayables);
        NetIncomeTile.Clicked += () => _ = Go(AccountingModuleId.IncomeAndExpenses);
        PickLedger.Clicked += () => _ = Go(AccountingModuleId.ManageAccountsAndTax);
        // A failed read names itself and offers a retry — never a blank.
        Retry.Clicked += () => RetryRequested?.Invoke();
        OpenUnbalanced.Clicked += () =>
        {
            // Only the first unbalanced entry is opened, matching the one named in the warning
            // bar; with none the click does nothing.
            var first = _snapshot?.Unbalanced is { Count: >= 1 } b ? b[0] : null;
            if (first is not null) _ = Go(AccountingModuleId.Journal, first.Key);
        };
        Activity.RowActivated += item =>
        {
            if (item is not ActivityEntry entry) return;
            // Activity carries a module *name*; a name that is not recognised leaves the
            // destination unchosen rather than guessed — a row must never reach the wrong module.
            if (Enum.TryParse<AccountingModuleId>(entry.Source.Module, ignoreCase: true, out var module))
                _ = Go(module, entry.Source.RecordKey);
        };

        foreach (UiElement child in new UiElement[]
        {
            _heading, _subhead,
            CashTile, ReceivableTile, PayableTile, NetIncomeTile,
            Period, New, Unbalanced, OpenUnbalanced,
            AttentionFilter, Trend, _trendCaption, Activity,
            PickLedger, _unreadableTitle, _unreadableDetail, Retry,
        })
            Children.Add(child);
    }

    /// <summary>The reason the book could not be read, or null when it was.</summary>
    public string? Unreadable { get; private set; }

    public event Action? RetryRequested;

    /// <summary>Replaces the content area with the reason and a retry.</summary>
    public void ShowUnreadable(string reason)
    {
        Unreadable = reason;
        _unreadableDetail.Text = reason + " Nothing is shown until it can be read.";
        Layout();
    }

    public IReadOnlyList<Button> AttentionRows => _attentionRows;

    public float CollapseWidth { get; set; }
    /// <summary>
    /// A non-zero CollapseWidth overrides the page's own width for choosing the arrangement tier.
    /// </summary>
    private float Tier => CollapseWidth > 0 ? CollapseWidth : Bounds.Width;

    /// <summary>How many tiles across at the current width. Testable without pixels.</summary>
    public int TilesAcross => Tier >= FourAcrossAbove ? 4 : Tier >= TilesStackBelow ? 2 : 1;

    /// <summary>True when the attention list leads the column instead of sitting beside the trend.</summary>
    public bool AttentionLeadsColumn => Tier < TwoByTwoAbove;

    /// <summary>Ledger selection is a first-class state, not an error.</summary>
    public bool ShowsEmptyState => _snapshot?.Book is { HasChart: false };

    public IReadOnlyList<AttentionItem> VisibleAttention => _visibleAttention;

    public event Action<AccountingPeriod>? PeriodChanged;

    private void RebindPeriod()
    {
        // The combo can report an index outside its items while empty or refilling; such a
        // selection is not reported.
        if (Period.SelectedIndex < 0 || Period.SelectedIndex >= Period.Items.Count) return;
        PeriodChanged?.Invoke(new AccountingPeriod(Period.Items[Period.SelectedIndex]));
    }

    /// <summary>A refused navigation is the host's to say, once, and the page must not drop it.</summary>
    public event Action<string>? NavigationRefused;

    /// <summary>
    /// Lists which <paramref name="periods"/> the period combo holds. The current choice
    /// is kept by *name* — clearing the selection would re-bind the page to a period the
    /// user never asked for.
    /// </summary>
    public void SetPeriods(IReadOnlyList<AccountingPeriod> periods)
    {
        string? chosen = Period.SelectedIndex >= 0 && Period.SelectedIndex < Period.Items.Count
            ? Period.Items[Period.SelectedIndex] : null;
        // Repopulating the combo fires SelectionChanged; while this flag is set the handler skips
        // RebindPeriod, so refilling never raises PeriodChanged.
        _filling = true;
        try
        {
            Period.Items.Clear();
            Period.Items.AddRange(periods.Select(p => p.Label));
            int kept = chosen is null ? 0 : Period.Items.IndexOf(chosen);
            // An empty list leaves no selection (-1); a previous choice that is gone (IndexOf
            // gives -1) or none at all falls back to the first period. Example: "Q2" was chosen,
            // new list lacks it, so index 0 is selected.
            Period.SelectedIndex = Period.Items.Count == 0 ? -1 : Math.Max(0, kept);
        }
        finally { _filling = false; }
    }

    /// <summary>
    /// Recomputes net income for the running period only (the snapshot is annual). Patches the
    /// tile in place rather than re-binding — binding would snap this page, and a control hidden
    /// for the previous book, back to its opening state.
    /// </summary>
    public void ShowNetIncome(ProfitAndLoss pnl)
    {
        if (_snapshot is null) return;
        // The snapshot is replaced with a copy so a later attention filter or layout sees the
        // running period's figures; with no snapshot bound there is no tile to patch, so the call
        // is ignored.
        _snapshot = _snapshot with { ProfitAndLoss = pnl };
        BindTile(NetIncomeTile, "Net income", pnl.NetIncome, pnl.Period.Label);
        Layout();
    }

    /// <summary>
    /// Requests navigation and reports a refusal in the host's notices rather than dropping it —
    /// what the host refused must be said, not lost.
    /// </summary>
    public Task<NavigationOutcome> Go(AccountingModuleId module, string? recordKey = null) =>
        _navigator.RequestAsync(new AccountingDestination(module, recordKey)).ContinueWith(t =>
        {
            // Only a completed request that reports Navigated false with a refusal text is
            // announced; a faulted or cancelled request is turned into a refused outcome below
            // without any notice.
            if (t.IsCompletedSuccessfully && t.Result is { Navigated: false } n && n.Refusal is { } refusal)
            {
                // The host speaks once.
                _host.Notify(refusal, AccountingNoticeSeverity.Warning);
                NavigationRefused?.Invoke(refusal);
            }
            // Reading t.Result on a faulted task would rethrow, so failure is mapped to an outcome
            // instead and the returned task never faults from the navigator's error.
            return t.IsCompletedSuccessfully ? t.Result : NavigationOutcome.Refused("the request failed");
        }, TaskScheduler.Default);

    /// <summary>
    /// Binds a computed snapshot, then asks again for layout.
    /// </summary>
    public void Show(DashboardSnapshot snapshot)
    {
        _snapshot = snapshot;
        Unreadable = null;

        _subhead.Text = snapshot.Book.Name;
        BindTile(CashTile, "Cash on hand", snapshot.Balances.CashOnHand,
            $"as at {snapshot.Balances.AsAt:d MMM}");
        BindTile(ReceivableTile, "Receivable", snapshot.Balances.Receivable,
            $"as at {snapshot.Balances.AsAt:d MMM}");
        BindTile(PayableTile, "Payable", snapshot.Balances.Payable,
            $"as at {snapshot.Balances.AsAt:d MMM}");
        BindTile(NetIncomeTile, "Net income", snapshot.ProfitAndLoss.NetIncome,
            snapshot.ProfitAndLoss.Period.Label);

        // A provisional figure says it is one — never a quiet number.
        Unbalanced.Message = snapshot.Unbalanced is { Count: >= 1 } u
            ? $"{u[0].Key} is out of balance by {u[0].OutBy:N2}. Every figure below is provisional."
            : "";

        Trend.Series.Clear();
        var series = new ChartSeries { Name = "Net" };
        series.SetPoints(snapshot.Cashflow.Select(m => new ChartPoint(m.Label, (double)(m.In - m.Out))));
        Trend.Series.Add(series);
        _trendCaption.Text = snapshot.Cashflow.Count > 0
            ? $"{snapshot.Cashflow[0].Label} — {snapshot.Cashflow[^1].Label}" : "";

        // The grid is unbound: these rows are not one queried entity.
        Activity.Columns.Clear();
        Activity.Columns.AddRange(new DataGridColumn[]
        {
            new() { Id = "when", Header = "When", Width = GridLength.Pixels(110), ValueSelector = o => ((ActivityEntry)o).When },
            new() { Id = "what", Header = "Activity", ValueSelector = o => ((ActivityEntry)o).Description },
        });
        Activity.Items.Clear();
        Activity.Items.AddRange(snapshot.Activity);

        ApplyAttentionFilter();
        Layout();
    }

    private static void BindTile(Tile tile, string label, decimal amount, string basis)
    {
        tile.Label = label;
        tile.Value = amount.ToString("N2");
        tile.Basis = basis;
    }

    private void RebuildAttentionRows()
    {
        // Rows are recreated per filter change, so the previous buttons must leave Children too or
        // they would linger in the tree with stale click targets.
        foreach (var old in _attentionRows) Children.Remove(old);
        _attentionRows.Clear();
        foreach (var item in _visibleAttention)
        {
            var row = new Button
            {
                Text = item.Detail.Length > 0 ? item.Title + "  ·  " + item.Detail : item.Title,
                Variant = ButtonVariant.Secondary,
                ContentAlignment = Alignment.Start,
            };
            // Captured per iteration so each row navigates to its own item.
            var target = item.Target;
            row.Clicked += () =>
            {
                // As with activity rows, an unrecognised module name leaves the click without
                // effect rather than guessing a destination.
                if (Enum.TryParse<AccountingModuleId>(target.Module, ignoreCase: true, out var module))
                    _ = Go(module, target.RecordKey);
            };
            _attentionRows.Add(row);
            Children.Add(row);
        }
    }

    private void ApplyAttentionFilter()
    {
        // Indices follow the order of the filter labels set in the constructor; any other index,
        // including -1, shows everything.
        var kind = AttentionFilter.SelectedIndex switch
        {
            1 => AttentionKind.InvoiceOverdue,
            2 => AttentionKind.BillDue,
            3 => AttentionKind.Reconcile,
            4 => AttentionKind.UnbalancedEntry,
            _ => AttentionKind.All,
        };
        _visibleAttention = _snapshot is null
            ? Array.Empty<AttentionItem>()
            : DashboardService.Filter(_snapshot.Attention, kind);
        RebuildAttentionRows();
        Layout();
    }

    public override void Layout()
    {
        // Width inside both insets; below zero it is clamped so the zero check collapses every
        // child.
        float width = Math.Max(0, Bounds.Width - Inset * 2);
        if (width <= 0 || Bounds.Height <= 0)
        {
            foreach (var child in Children) child.Arrange(SKRect.Empty);
            base.Layout();
            return;
        }

        float left = Bounds.Left + Inset;
        float y = Bounds.Top + Inset;
        _heading.Arrange(SKRect.Create(left, y, Math.Min(220, width), 22));
        float right = Bounds.Right - Inset;
        New.Arrange(SKRect.Create(right - 140, y, 140, ControlHeight));
        right -= 140 + Gap;
        Period.Arrange(SKRect.Create(right - 140, y, 140, ControlHeight));
        right -= 140 + Gap;
        // The subhead sits after the heading's 220 px plus a 10 px margin and is dropped once
        // fewer than 200 px remain before the header controls.
        _subhead.Arrange(right - left > 200
            ? SKRect.Create(left + 230, y + 4, right - left - 240, Inset)
            : SKRect.Empty);
        y += HeaderHeight;

        // The unreadable state is checked before the empty-ledger state, so a failed read wins
        // even when a previous snapshot had no chart.
        if (Unreadable is not null)
        {
            // A failed read replaces the whole content area with a message and a retry — never a blank.
            foreach (var child in Children)
                if (child != (UiElement)_heading) child.Arrange(SKRect.Empty);
            _unreadableTitle.Arrange(SKRect.Create(left, y + 8, Math.Min(640, width), 22));
            _unreadableDetail.Arrange(SKRect.Create(left, y + 34, Math.Min(640, width), 40));
            Retry.Arrange(SKRect.Create(left, y + 80, 120, ControlHeight));
            base.Layout();
            return;
        }
        else
        {
            _unreadableTitle.Arrange(SKRect.Empty);
            _unreadableDetail.Arrange(SKRect.Empty);
            Retry.Arrange(SKRect.Empty);
        }

        if (ShowsEmptyState)
        {
            foreach (var child in Children)
                if (child != (UiElement)_heading && child != (UiElement)PickLedger) child.Arrange(SKRect.Empty);
            PickLedger.Arrange(SKRect.Create(left, y + 8, 220, ControlHeight));
            base.Layout();
            return;
        }
        PickLedger.Arrange(SKRect.Empty);

        // An unbalanced book says so above every figure.
        if (Unbalanced.Message.Length > 0)
        {
            // The bar leaves room for the 130 px open button and a gap; its height grows with the
            // wrapped message but never below one control height.
            float barWidth = Math.Max(0, width - 130 - Gap);
            float barHeight = Math.Max(ControlHeight, Unbalanced.MeasuredHeight(barWidth));
            Unbalanced.Arrange(SKRect.Create(left, y, barWidth, barHeight));
            OpenUnbalanced.Arrange(SKRect.Create(left + barWidth + Gap, y, 130, ControlHeight));
            y += barHeight + Gap;
        }
        else { Unbalanced.Arrange(SKRect.Empty); OpenUnbalanced.Arrange(SKRect.Empty); }

        var tiles = new[] { CashTile, ReceivableTile, PayableTile, NetIncomeTile };
        int across = TilesAcross;
        // Example: width 1000 with two across gives (1000 - 12) / 2 = 494 px per tile.
        float tileWidth = (width - Gap * (across - 1)) / across;
        for (int i = 0; i < tiles.Length; i++)
        {
            int row = i / across, col = i % across;
            tiles[i].Arrange(SKRect.Create(left + col * (tileWidth + Gap), y + row * (TileHeight + 12), tileWidth, TileHeight));
        }
        // Rows are rounded up, so three across would still reserve two rows for four tiles; four
        // across uses one row of 96 + 12.
        y += (float)Math.Ceiling(tiles.Length / (double)across) * (TileHeight + 12);

        float bottom = Bounds.Bottom - Inset;
        float remaining = Math.Max(0, bottom - y);
        if (AttentionLeadsColumn)
        {
            // In the narrow tier attention, trend and activity share the remaining height equally,
            // with activity taking whatever the first two leave.
            float third = remaining / 3;
            y = ArrangeAttention(left, y, width, third);
            y = ArrangeTrend(left, y, width, third);
            Activity.Arrange(SKRect.Create(left, y, width, Math.Max(0, bottom - y)));
        }
        else
        {
            float column = (width - Gap) / 2;
            ArrangeAttention(left, y, column, remaining);
            float rightX = left + column + Gap;
            // In the wide tier the trend asks for its full chart height plus the 22 px caption
            // allowance, and activity fills the rest of the right column below it.
            float ty = ArrangeTrend(rightX, y, column, ChartHeight + 22);
            Activity.Arrange(SKRect.Create(rightX, ty, column, Math.Max(0, bottom - ty)));
        }
        base.Layout();
    }

    private float ArrangeAttention(float x, float y, float w, float height)
    {
        AttentionFilter.Arrange(SKRect.Create(x, y, Math.Min(w, 320), ControlHeight));
        y += ControlHeight + 12;
        // The limit reserves the filter control and a gap out of the given height; rows that would
        // cross it are collapsed rather than clipped.
        float limit = y + Math.Max(0, height - ControlHeight - Gap);
        foreach (var row in _attentionRows)
        {
            row.Arrange(y + AttentionRowHeight <= limit
                ? SKRect.Create(x, y, w, AttentionRowHeight) : SKRect.Empty);
            y += AttentionRowHeight + 4;
        }
        // Returns the reserved bottom, not the last row, so the next section starts at the same
        // place however many rows are shown.
        return limit + Gap;
    }

    private float ArrangeTrend(float x, float y, float w, float height)
    {
        // Chart height is capped at ChartHeight and shrinks to leave the caption and a 4 px
        // margin; never negative.
        float chartHeight = Math.Min(ChartHeight, Math.Max(0, height - CardPad - 4));
        Trend.Arrange(SKRect.Create(x, y, w, chartHeight));
        y += chartHeight;
        // The caption is dropped below 260 px width and then takes no vertical space.
        _trendCaption.Arrange(w >= 260 ? SKRect.Create(x, y, w, CardPad) : SKRect.Empty);
        return y + (w >= 260 ? CardPad : 0) + Gap;
    }
}
