/*
 * Builds a financial statement for a period by summing journal postings per account and laying the
 * accounts out in sections by kind, each with a heading row, account rows and a total. PeriodRange
 * supplies the date bounds, AccountsAsync the chart, and LedgerMath.Presented the sign shown for
 * each kind. A profit and loss also gets a net income row from ProfitAndLossAsync.
 */
using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Ledger;
using MongoDB.Driver;

namespace Ixrito.Accounting.Storage;

public sealed partial class MongoBook
{
    /// <summary>
    /// A statement for one period: the debit or credit delta each account took in the range,
    /// each sign rule applied at read time. A profit and loss is that range alone; every other
    /// statement takes every booked entry up to the period's end.
    /// </summary>
    public async Task<Report> ReportAsync(
        ReportStatement statement, string period, ReportBasis basis, bool comparative,
        CancellationToken ct = default)
    {
        // An unparsable period label falls back to the current month through PeriodRange.
        var (from, to) = PeriodRange(period);
        var entries = statement == ReportStatement.ProfitAndLoss
            ? await _journal.Find(j => j.Date >= from && j.Date <= to).ToListAsync(ct)
                .ConfigureAwait(false)
            : await _journal.Find(j => j.Date <= to).ToListAsync(ct).ConfigureAwait(false);
        var accounts = await AccountsAsync(ct).ConfigureAwait(false);
        // Amounts are parsed and summed per account code; accounts with no postings are absent
        // here and so never reach the report.
        var byAccount = entries.SelectMany(e => e.Postings)
            .GroupBy(p => p.AccountCode)
            .ToDictionary(g => g.Key, g => g.Sum(p => Money.Parse(p.Amount)));

        var lines = new List<ReportLine>();
        // Profit and loss takes income and expense, balance sheet takes asset, liability and
        // equity, and any other statement takes every kind.
        var kinds = statement switch
        {
            ReportStatement.ProfitAndLoss => new[] { AccountKind.Income, AccountKind.Expense },
            ReportStatement.BalanceSheet => new[] { AccountKind.Asset, AccountKind.Liability, AccountKind.Equity },
            _ => Enum.GetValues<AccountKind>().Distinct().ToArray()
        };
        foreach (var kind in kinds)
        {
            // A kind whose accounts have no postings in range gets no section at all, not even a
            // heading.
            var section = accounts.Where(a => a.Kind == kind && byAccount.ContainsKey(a.Code)).ToArray();
            if (section.Length == 0)
            {
                continue;
            }

            // The heading row carries the plural kind name and no account code.
            lines.Add(new ReportLine(Plural(kind), 0, null, 0, true));
            foreach (var account in section.OrderBy(a => a.Code, StringComparer.Ordinal))
            {
                lines.Add(new ReportLine(account.Name, LedgerMath.Presented(byAccount[account.Code], kind), account.Code, 1, false));
            }

            // The total sums the presented values, so each account's sign rule is applied before
            // adding.
            lines.Add(
                new ReportLine(
                    "Total " + Plural(kind).ToLowerInvariant(), section.Sum(a => LedgerMath.Presented(byAccount[a.Code], kind)), null, 0,
                    true));
        }

        if (statement == ReportStatement.ProfitAndLoss)
        {
            // Net income comes from a separate ProfitAndLossAsync call, which queries the journal
            // and chart again and computes the figure with LedgerMath.NetIncome rather than from
            // the section totals above.
            var pl = await ProfitAndLossAsync(new AccountingPeriod(period), ct).ConfigureAwait(false);
            lines.Add(new ReportLine("Net income", pl.NetIncome, null, 0, true));
        }

        // The returned bounds are the range's dates; for an unparsable period they are the current
        // month's.
        return new Report(
            statement, period, basis, DateOnly.FromDateTime(from), DateOnly.FromDateTime(to), lines, null);
    }
}
