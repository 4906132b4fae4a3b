using Ixrito.Accounting.Application.Ledger;

namespace Ixrito.Accounting.Storage;

/// <summary>
/// Pure money arithmetic over postings — dependency-free, so every branch is testable
/// without a database. Revenue is presented positive, expense negative.
/// </summary>
public static class LedgerMath
{
    /// <summary>A posting's account and signed amount.</summary>
    public readonly record struct Entry(string AccountCode, decimal Amount);

    /// <summary>
    /// Net income of a set of postings: revenue presented positive, expenses negative,
    /// summed.
    /// </summary>
    public static decimal NetIncome(IEnumerable<Entry> postings, IReadOnlyDictionary<string, AccountKind> chart)
    {
        var byKind = SumByKind(postings, chart);
        // Revenue is stored negative, so negating it presents it positive; expense is stored
        // positive and is subtracted. Revenue -500 and expense 200 give 300.
        return -byKind.GetValueOrDefault(AccountKind.Revenue) - byKind.GetValueOrDefault(AccountKind.Expense);
    }

    /// <summary>Sign presentation in one place.</summary>
    public static decimal Presented(decimal stored, AccountKind kind) =>
        kind is AccountKind.Revenue ? -stored : stored;

    public static Dictionary<AccountKind, decimal> SumByKind(
        IEnumerable<Entry> postings, IReadOnlyDictionary<string, AccountKind> chart)
    {
        var sums = new Dictionary<AccountKind, decimal>();
        // Postings whose account is not in the chart are skipped rather than failing the lookup.
        foreach (var p in postings.Where(p => chart.ContainsKey(p.AccountCode)))
        {
            var kind = chart[p.AccountCode];
            // A kind with no postings has no key, so callers read it with a default of zero.
            sums[kind] = sums.GetValueOrDefault(kind) + p.Amount;
        }
        return sums;
    }

    /// <summary>Summed balance of one account.</summary>
    public static decimal BalanceOf(IEnumerable<Entry> postings, string accountCode) =>
        postings.Where(p => p.AccountCode == accountCode).Sum(p => p.Amount);

    public static decimal BalanceAcross(IEnumerable<Entry> postings, IReadOnlySet<string> accountCodes) =>
        postings.Where(p => accountCodes.Contains(p.AccountCode)).Sum(p => p.Amount);

    /// <summary>Flow presentation: money in (positive sum), money out as a magnitude.</summary>
    public static (decimal In, decimal Out) Flow(IEnumerable<Entry> postings)
    {
        // The amounts are materialised once so the postings are enumerated only a single time for
        // both sums.
        var amounts = postings.Select(p => p.Amount).ToArray();
        // Postings of 100, -30 and -20 give In 100 and Out 50; zero amounts count toward neither.
        return (amounts.Where(a => a > 0).Sum(), Math.Abs(amounts.Where(a => a < 0).Sum()));
    }

    /// <summary>Sum of all the postings' amounts.</summary>
    public static decimal OutBy(IEnumerable<Entry> postings) => postings.Sum(p => p.Amount);
}
