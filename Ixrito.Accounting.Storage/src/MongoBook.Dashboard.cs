/*
 * Builds the dashboard's figures from the journal, invoices, bills, reconciliations and chart of
 * accounts: balances as of a date, a period's net income, an attention list, monthly cash flow,
 * recent activity, unbalanced entries and the list of periods. Most methods load journal documents
 * for a date window, flatten them through Postings into account-and-amount pairs and hand those to
 * LedgerMath. Where a sum goes by account kind, ChartAsync supplies the code-to-kind map.
 * PeriodRange turns a month label into UTC bounds and is shared with ReportAsync. Today comes from
 * the injected clock, and AttentionAsync also draws on UnbalancedAsync and LiveAllocationsAsync.
 */
using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Ledger;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>Balances as of a date: cash and receivables in hand, liabilities it owes.</summary>
    public async Task<Balances> BalancesAsync(DateOnly asAt, CancellationToken ct = default)
    {
        // TimeOnly.MaxValue makes the bound cover the whole day, so the last tick of asAt is
        // included and entries stamped any time on that date count.
        var upTo = asAt.ToDateTime(TimeOnly.MaxValue, DateTimeKind.Utc);
        var entries = await _journal
            .Find(j => j.Date <= upTo)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // The liability figure is keyed by kind, so it needs the chart; GetValueOrDefault gives 0
        // when nothing is posted to a liability, and Math.Abs reports the total as positive
        // whatever its sign.
        var chart = await ChartAsync(ct).ConfigureAwait(false);
        var all = Postings(entries);
        return new Balances(
            LedgerMath.BalanceAcross(all, CashAccounts),
            LedgerMath.BalanceAcross(all, ReceivableAccounts),
            Math.Abs(LedgerMath.SumByKind(all, chart).GetValueOrDefault(AccountKind.Liability)),
            asAt);
    }

    /// <summary>
    /// Net income for a period — income less spending, with a refund netting back against it.
    /// </summary>
    public async Task<ProfitAndLoss> ProfitAndLossAsync(
        AccountingPeriod period, CancellationToken ct = default)
    {
        // An unparsable label falls back to the current month, so a bad label yields this month's
        // figures rather than an error.
        var (from, to) = PeriodRange(period.Label);
        var entries = await _journal
            .Find(j => j.Date >= from && j.Date <= to)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        var chart = await ChartAsync(ct).ConfigureAwait(false);
        return new ProfitAndLoss(period, LedgerMath.NetIncome(Postings(entries), chart));
    }

    /// <summary>
    /// What needs a book's attention: overdue invoices, bills awaiting approval, an unfinished
    /// reconciliation, unbalanced entries. The query rows become a display list.
    /// </summary>
    public async Task<IReadOnlyList<AttentionItem>> AttentionAsync(CancellationToken ct = default)
    {
        // Today is read once, so the overdue filter and the day counts in the labels use the same
        // date even if the call spans midnight.
        var today = Today;
        var items = new List<AttentionItem>();

        // Allocations are loaded once and shared by every ToSummary call. Limit(10) runs before
        // the Outstanding filter, so fully settled invoices among those ten leave fewer than ten
        // items rather than being replaced.
        var allocations = await LiveAllocationsAsync(ct).ConfigureAwait(false);
        var invoices = (await _invoices
            .Find(i => i.Status == "Sent" && i.Due < today)
            .SortBy(i => i.Due)
            .Limit(10)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(i => (doc: i, summary: i.ToSummary(allocations))).Where(x => x.summary.Outstanding > 0).ToArray();
        // The day count is the date difference: due on the 1st and read on the 11th shows "overdue
        // 10 days".
        items.AddRange(invoices.Select(x =>
            new AttentionItem(
                x.doc.Number, $"{x.doc.Number} overdue {(today - x.doc.Due).Days} days",
                $"{x.summary.CustomerLabel} · {x.summary.Outstanding:N2}",
                AttentionKind.OverdueInvoice, new AccountingModuleTarget("Invoices", x.doc.Number))));

        // Bills awaiting approval are listed earliest due first, ten at most.
        var bills = await _bills
            .Find(b => b.Status == "ToApprove")
            .SortBy(b => b.Due)
            .Limit(10)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        items.AddRange(bills.Select(b =>
            new AttentionItem(
                b.Number, "Bill awaiting approval",
                $"{b.ToSummary().VendorLabel} · {Money.Parse(b.Amount):N2}",
                AttentionKind.BillToApprove, new AccountingModuleTarget("Bills", b.Number))));

        var feeds = await _reconciliations
            .Find(r => r.FinishedOn == null)
            .Limit(5)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        items.AddRange(feeds
            .Select(r => (r, unmatched: r.Lines.Count(l => l.MatchedEntryId == null)))
            .Where(x => x.unmatched > 0)
            .Select(x =>
                new AttentionItem(
                    x.r.Id, $"Bank feed {x.unmatched} lines unmatched", $"{x.r.AccountCode} · {x.r.Period}",
                    AttentionKind.ReconciliationOpen, new AccountingModuleTarget("Reconcile", x.r.Id))));

        // UnbalancedAsync only checks the latest 500 entries, so older unbalanced ones never reach
        // this list.
        foreach (var unbalanced in await UnbalancedAsync(ct).ConfigureAwait(false))
        {
            items.Add(
                new AttentionItem(
                    unbalanced.Key, $"{unbalanced.Key} out of balance", $"{Math.Abs(unbalanced.OutBy):N2} out",
                    AttentionKind.Unbalanced, new AccountingModuleTarget("Journal", unbalanced.Key)));
        }

        // Items appear in the order they were appended: invoices, bills, reconciliations, then
        // unbalanced entries.
        return items;
    }

    /// <summary>Money in and out of the cash accounts, month by month, for the latest months.</summary>
    public async Task<IReadOnlyList<CashflowMonth>> CashflowAsync(int months, CancellationToken ct = default)
    {
        // With months = 6 and today the 15th of June, AddMonths(-5) gives the 15th of January, and
        // the next line snaps that to the 1st; the window is January through June.
        var from = Today.AddMonths(-(months - 1));
        from = new DateTime(from.Year, from.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        // One query covers the whole window; entries are split by month in memory below.
        var entries = await _journal
            .Find(j => j.Date >= from)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return Enumerable.Range(0, months)
            .Select(i => from.AddMonths(i))
            .Select(month =>
            {
                // Each month keeps only its own entries and only postings on cash accounts before
                // Flow splits them into inflow and outflow; a month with no entries still appears,
                // with whatever Flow returns for no postings.
                var (inflow, outflow) = LedgerMath.Flow(
                    Postings(entries.Where(e => e.Date.Year == month.Year && e.Date.Month == month.Month))
                        .Where(p => CashAccounts.Contains(p.AccountCode)));
                // The label is the invariant three-letter month name with no year.
                return new CashflowMonth(
                    month.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture), inflow, outflow);
            })
            .ToList();
    }

    /// <summary>The latest journal entries, newest first, each pointing at where it came from.</summary>
    public async Task<IReadOnlyList<ActivityEntry>> ActivityAsync(int take, CancellationToken ct = default)
        => (await _journal
            .Find(Builders<JournalEntryDocument>.Filter.Empty)
            .SortByDescending(j => j.Date)
            .Limit(take)
            .ToListAsync(ct)
            .ConfigureAwait(false))
            .Select(e => new ActivityEntry(
                e.Id, e.Date.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture), e.Description,
                new AccountingModuleTarget(e.SourceModule ?? "Journal", e.SourceKey ?? e.Id)))
            .ToList();

    private static IReadOnlySet<string> CashAccounts => LedgerAccounts.Cash;

    private static IReadOnlySet<string> ReceivableAccounts => LedgerAccounts.Receivable;

    /// <summary>Turns journal documents into their postings for the <c>LedgerMath</c> math.</summary>
    private static IReadOnlyList<LedgerMath.Entry> Postings(IEnumerable<JournalEntryDocument> entries)
        => entries.SelectMany(e => e.Postings).Select(p => new LedgerMath.Entry(p.AccountCode, Money.Parse(p.Amount))).ToList();

    /// <summary>
    /// ToDictionary throws on a repeated account code, and Enum.Parse throws on kind text that
    /// names no AccountKind.
    /// </summary>
    private async Task<Dictionary<string, AccountKind>> ChartAsync(CancellationToken ct)
        => (await _accounts.Find(Builders<AccountDocument>.Filter.Empty).ToListAsync(ct)
                .ConfigureAwait(false))
            .ToDictionary(a => a.Code, a => Enum.Parse<AccountKind>(a.Kind));

    /// <summary>
    /// Any kind not listed, including Expense, falls to "Expenses"; ReportAsync uses this for
    /// headings and totals.
    /// </summary>
    private static string Plural(AccountKind kind) => kind switch
    {
        AccountKind.Asset => "Assets", AccountKind.Liability => "Liabilities",
        AccountKind.Equity => "Equity", AccountKind.Income => "Income", _ => "Expenses"
    };

    /// <summary>
    /// A label of a three-letter month name, a space and a four-digit year parses to the 1st of
    /// that month at midnight; anything else gives DateTime.MinValue, which callers use as a
    /// not-parsed marker.
    /// </summary>
    private static DateTime ParseMonth(string label)
        => DateTime.TryParseExact(
            label, "MMM yyyy", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    /// <summary>
    /// A period's calendar bounds: the month the label names, or the current month when the
    /// label does not parse.
    /// </summary>
    private (DateTime From, DateTime To) PeriodRange(string label)
    {
        var today = Today;
        // SpecifyKind marks the value UTC so the bounds compare with UTC journal dates; DateTime
        // equality ignores Kind, so MinValue still matches at the check below.
        var month = DateTime.SpecifyKind(ParseMonth(label), DateTimeKind.Utc);
        if (month == DateTime.MinValue)
        {
            month = new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        // To is the last tick of the month: from the 1st of March it is 31 March 23:59:59.9999999,
        // so a <= To filter includes the whole last day.
        return (month, month.AddMonths(1).AddTicks(-1));
    }

    /// <summary>The entries among the latest 500 whose postings do not balance.</summary>
    public async Task<IReadOnlyList<UnbalancedEntry>> UnbalancedAsync(CancellationToken ct = default)
    {
        // Only the 500 most recent entries by date are examined.
        var entries = await _journal
            .Find(Builders<JournalEntryDocument>.Filter.Empty)
            .SortByDescending(j => j.Date)
            .Limit(500)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Each entry is checked on its own postings; the signed OutBy is kept, and AttentionAsync
        // shows its absolute value.
        return entries
            .Select(e => (Key: e.Id, OutBy: LedgerMath.OutBy(Postings(new[] { e }))))
            .Where(x => x.OutBy != 0)
            .Select(x => new UnbalancedEntry(x.Key, x.OutBy))
            .ToList();
    }

    /// <summary>Every month the journal has entries in, newest first.</summary>
    public async Task<IReadOnlyList<AccountingPeriod>> PeriodsAsync(CancellationToken ct = default)
    {
        // The server returns the distinct Month values. Empty labels are dropped, and labels that
        // do not parse become MinValue and so sort last.
        var months = await _journal.DistinctAsync(j => j.Month, Builders<JournalEntryDocument>.Filter.Empty, cancellationToken: ct)
            .ConfigureAwait(false);
        return (await months.ToListAsync(ct).ConfigureAwait(false))
            .Where(m => !string.IsNullOrEmpty(m))
            .Select(m => (Label: m, Parsed: ParseMonth(m)))
            .OrderByDescending(x => x.Parsed)
            .Select(x => new AccountingPeriod(x.Label))
            .ToList();
    }
}
