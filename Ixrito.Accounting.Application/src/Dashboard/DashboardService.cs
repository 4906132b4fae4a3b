
namespace Ixrito.Accounting.Application.Dashboard;

/// <summary>
/// Assembles the Dashboard's operator view from queries alone: book health, the financial picture,
/// and the attention-needed checks. Reads never mutate and never reach past <see cref="IBook"/>;
/// a book without a chart gets an empty state so the operator can see the books are not set up.
/// </summary>
public sealed class DashboardService
{
    public const int CashflowMonths = 6;
    public const int ActivityRows = 5;
    private readonly IBook book;

    public DashboardService(IBook book)
    {
      this.book = book;
    }

    /// <summary>Every Dashboard section in one consistent read; a book with no chart yet returns an
    /// empty state with the profile still readable.</summary>
    public async Task<DashboardSnapshot> LoadAsync(
      DateOnly asAt, AccountingPeriod period,
      CancellationToken ct = default)
    {
      BookProfile profile = await book.ProfileAsync(ct).ConfigureAwait(false);
      // Checked before any other query, so a book with no chart is never asked for balances or
      // entries; zeros dated asAt and empty lists let the view show the unset state.
      if (!profile.HasChart)
        return new DashboardSnapshot(profile, new Balances(0.0M, 0.0M, 0.0M, asAt), new ProfitAndLoss(period, 0.0M),
          Array.Empty<UnbalancedEntry>(),
          Array.Empty<AttentionItem>(),
          Array.Empty<CashflowMonth>(),
          Array.Empty<ActivityEntry>());
      // Queries run one after another, so the book never serves two reads from this service at
      // once.
      Balances balances = await book.BalancesAsync(asAt, ct).ConfigureAwait(false);
      ProfitAndLoss pnl = await book.ProfitAndLossAsync(period, ct).ConfigureAwait(false);
      IReadOnlyList<UnbalancedEntry> unbalanced = await book.UnbalancedAsync(ct).ConfigureAwait(false);
      IReadOnlyList<AttentionItem> attention = await book.AttentionAsync(ct).ConfigureAwait(false);
      // The book decides which months those are.
      IReadOnlyList<CashflowMonth> cashflow = await book.CashflowAsync(CashflowMonths, ct).ConfigureAwait(false);
      IReadOnlyList<ActivityEntry> activity = await book.ActivityAsync(ActivityRows, ct).ConfigureAwait(false);
      return new DashboardSnapshot(profile, balances, pnl, unbalanced, attention, cashflow, activity);
    }

    /// <summary>Re-read just the financial summary for a new period.</summary>
    public Task<ProfitAndLoss> RebindPeriodAsync(AccountingPeriod period, CancellationToken ct = default)
    {
      // Only profit and loss is re-read; balances and every other section keep their earlier
      // values.
      return book.ProfitAndLossAsync(period, ct);
    }

    /// <summary>
    /// Filter the attention rows to one kind; <see cref="AttentionKind.All"/> returns all rows.
    /// </summary>
    public static IReadOnlyList<AttentionItem> Filter(IReadOnlyList<AttentionItem> rows, AttentionKind kind)
    {
      // All hands back the caller's own list rather than a copy; any other kind builds a new
      // read-only list, empty when nothing matches.
      return kind == AttentionKind.All ? rows : new List<AttentionItem>((IEnumerable<AttentionItem>)rows.Where<AttentionItem>((Func<AttentionItem, bool>)(r => r.Kind == kind))).AsReadOnly();
    }
}
