namespace Ixrito.Accounting.Application.Settlement;

/// <summary>
/// An offset nets one organization's receivables against their payables. It is one event, so
/// one entry — paying a whole bill with a whole invoice would take two, and open a timing gap
/// between them that the ledger would have to name. <see cref="Postings"/> is the shape below.
/// </summary>
public static class OffsetPool
{
    /// <summary>
    /// An offset with nothing funding it, or that takes more than is funded, is not an offset:
    /// it is a cost line that has been embarrassed, or an invoice someone forgot to record.
    /// </summary>
    public static string? Refuse(Offset offset)
    {
        // Checked first, so an offset with no funding lines is refused by this reason even when
        // its cost side is also empty.
        if (offset.Funding.Count == 0)
        {
            return "Nothing funds this offset — tick the invoice lines that pay for it.";
        }
        // Over-spend is refused before the unapplied check, so a negative remainder is reported as
        // over-spend rather than as unapplied.
        if (offset.Spent > offset.Available)
        {
            return $"The cost side takes {offset.Spent:N2} but only {offset.Available:N2} is "
                + "funded. A cost line can never take more than the invoices provide.";
        }
        // Any nonzero remainder is refused, so a posting offset always has its cost side equal to
        // its funded side.
        if (offset.Unapplied != 0)
        {
            return $"{offset.Unapplied:N2} is funded and unapplied. An offset posts at nil "
                + "unapplied — either apply it or fund less.";
        }

        // Null means accepted; callers treat any non-null string as the reason to persist nothing.
        return null;
    }

    /// <summary>
    /// What one cost line can still take from the pool: neither what it still owes nor what is
    /// left of the money, never a minus.
    /// </summary>
    public static decimal Take(decimal owed, decimal poolRemaining)
        => Math.Max(0, Math.Min(owed, poolRemaining));

    /// <summary>
    /// The waterfall itself — walk down the lines taking what the pool can still give, never a
    /// minus. Delegates to <see cref="Spread.Down"/>, the same walk every offsetting must share.
    /// The caller owns whether the pool can cover the sum of the lines; this only never returns
    /// a negative amount.
    /// </summary>
    public static IReadOnlyList<(string ChargeId, decimal Amount)> Waterfall(
        IEnumerable<(string ChargeId, decimal Owed)> lines,
        decimal available) => Spread.Down(lines, available);

    /// <summary>
    /// The two sides that must move together: the cost taking money off the payable, and the
    /// contra swinging the receivable out of the payable's balance through account 1-1250.
    /// </summary>
    /// <remarks>
    /// Individually each of those postings balances. They must net over the whole group, or
    /// 2-1120 ends up reading a number that is not money any bill can settle — the
    /// plausible-but-wrong failure this slice exists to refuse.
    /// </remarks>
    public static IReadOnlyList<(string Account, decimal Debit, string Memo)> Postings(
        Offset offset, string payableAccount, string receivableAccount)
        =>
        [
            (payableAccount, offset.Spent, $"Offset {offset.Id} — payable to contra"),
            ("1-1250", -offset.Spent, $"Offset {offset.Id} — contra"),
            ("1-1250", offset.Spent, $"Offset {offset.Id} — contra to receivable"),
            (receivableAccount, -offset.Spent, $"Offset {offset.Id} — receivable settled"),
        ];
}
