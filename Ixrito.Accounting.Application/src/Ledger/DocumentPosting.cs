using Ixrito.Accounting.Application.Documents;

namespace Ixrito.Accounting.Application.Ledger;

/// <summary>
/// Postings for raised and approved documents.
///
/// A documented invoice books its total to receivable against the accounts
/// its lines name — so the customer's statement stops being the only place
/// an invoice shows, and raising it again does not double revenue. An
/// approved bill is the mirror: costs into cost accounts, liability to a
/// supplier.
///
/// A sent invoice or an approved bill always balances — one liability or
/// one receivable line against the lines that make it up — so no draft is
/// made here: if this returns an entry, it posts.
/// </summary>
public sealed class DocumentPosting(IBook book)
{
    /// The module an invoice's document posting carries as its source.
    public const string InvoicesSource = "Invoices";

    /// And a bill's.
    public const string BillsSource = "Bills";

    /// <summary>Why this invoice cannot be posted — a line names no account —
    /// or null when it can be.</summary>
    public static string? Unpostable(InvoiceDetail invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // Only the first line without a code is reported; the message numbers lines from one.
        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            if (string.IsNullOrEmpty(invoice.Lines[i].AccountCode))
            {
                return $"Line {i + 1}, {invoice.Lines[i].Description}: give it a " +
                       "charge code — a sent invoice posts each line to its code's " +
                       "income account.";
            }
        }
        return null;
    }

    /// <summary>The balanced entry for a sent invoice — debit receivable,
    /// credit each line's account — or null when there is nothing to
    /// book. <paramref name="accountNames"/> turns a code into its name
    /// for the postings' labels; a code missing from it is used as
    /// given.</summary>
    public static JournalEntry? EntryFor(InvoiceDetail invoice,
        IReadOnlyDictionary<string, string> accountNames)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(accountNames);
        var total = invoice.Lines.Sum(l => l.Amount);
        // An empty invoice or one whose lines net to zero would book nothing, so no entry is made;
        // lines that cancel, say 50 and -50, give null too.
        if (invoice.Lines.Count == 0 || total == 0) return null;

        // A code with no name in the chart is labelled by the code itself rather than failing.
        string AccountName(string code) =>
            accountNames.GetValueOrDefault(code, code);

        // The invoice number is both each posting's reference and the source key that later
        // lookups match on.
        var number = invoice.Summary.Number;
        var postings = new List<Posting>
        {
            new("1-1200", AccountName("1-1200"), total, number),
        };
        // Lines sharing an account collapse into one credit: two lines of 40 and 60 on the same
        // code credit it -100, against a receivable debit of 100, so the entry sums to zero.
        postings.AddRange(
            invoice.Lines.GroupBy(l => l.AccountCode).Select(g =>
                new Posting(g.Key, AccountName(g.Key),
                    -g.Sum(l => l.Amount), number)));
        return new JournalEntry("", invoice.Summary.Issued,
            $"{number} raised", postings, InvoicesSource, number);
    }

    /// <summary>Post a documented invoice to the ledger — idempotent, a
    /// second call returns the entry already in place, so raising again
    /// cannot double revenue or receivable. Null when there is nothing
    /// to book.</summary>
    public async Task<JournalEntry?> PostInvoiceAsync(
        InvoiceDetail invoice, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // Only an entry that reverses nothing counts as the posting; a reversal carries the same
        // source key, so it must not be mistaken for the original.
        var existing = (await book.JournalBySourceAsync(
                InvoicesSource, invoice.Summary.Number, ct).ConfigureAwait(false))
            .FirstOrDefault(e => e.ReversalOf is null);
        // Returning the entry already booked is what keeps a second call from posting the invoice
        // twice.
        if (existing is not null) return existing;
        var accounts = await book.AccountsAsync(ct).ConfigureAwait(false);
        var draft = EntryFor(invoice,
            accounts.ToDictionary(a => a.Code, a => a.Name, StringComparer.Ordinal));
        return draft is not null
            ? await book.PostJournalAsync(draft, ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>Why this bill cannot be posted — a line names no account —
    /// or null when it can be.</summary>
    public static string? Unpostable(BillDetail bill)
    {
        ArgumentNullException.ThrowIfNull(bill);
        for (var i = 0; i < bill.Lines.Count; i++)
        {
            if (string.IsNullOrEmpty(bill.Lines[i].AccountCode))
            {
                return $"Line {i + 1}, {bill.Lines[i].Description}: give it a " +
                       "charge code — an approved bill posts each line to its code's " +
                       "cost account.";
            }
        }
        return null;
    }

    /// <summary>The balanced entry for an approved bill — debit each line's
    /// account, credit liability — or null when there is nothing to book.
    /// A credit bill reverses all of it: a credit from a supplier cancels
    /// the cost the bill incurred.</summary>
    public static JournalEntry? EntryFor(BillDetail bill, DateOnly on,
        IReadOnlyDictionary<string, string> accountNames)
    {
        ArgumentNullException.ThrowIfNull(bill);
        ArgumentNullException.ThrowIfNull(accountNames);
        var total = bill.Lines.Sum(l => l.Amount);
        // The check uses the raw total, before the sign is applied, so a zero total returns null
        // for either kind.
        if (bill.Lines.Count == 0 || total == 0) return null;

        string AccountName(string code) =>
            accountNames.GetValueOrDefault(code, code);
        // A credit bill flips every sign: a bill of 100 debits costs 100 and credits liability
        // -100, while a credit of 100 does the reverse.
        var sign = bill.Summary.Kind == BillKind.Credit ? -1m : 1m;
        var number = bill.Summary.Number;
        var postings = bill.Lines.GroupBy(l => l.AccountCode).Select(g =>
            new Posting(g.Key, AccountName(g.Key), sign * g.Sum(l => l.Amount), number))
            .ToList();
        // The liability line is the negated sum of the cost lines, so the entry balances whatever
        // the sign.
        postings.Add(new Posting("2-2000", AccountName("2-2000"), -sign * total, number));
        return new JournalEntry("", on, $"{number} approved", postings,
            BillsSource, number);
    }

    /// <summary>Post an approved bill to the ledger — idempotent. Null when
    /// there is nothing to book.</summary>
    public async Task<JournalEntry?> PostBillAsync(
        BillDetail bill, DateOnly on, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(bill);
        // Same guard as for invoices: a live posting for this bill number is returned rather than
        // booked again.
        var existing = (await book.JournalBySourceAsync(
                BillsSource, bill.Summary.Number, ct).ConfigureAwait(false))
            .FirstOrDefault(e => e.ReversalOf is null);
        if (existing is not null) return existing;
        var accounts = await book.AccountsAsync(ct).ConfigureAwait(false);
        var draft = EntryFor(bill, on,
            accounts.ToDictionary(a => a.Code, a => a.Name, StringComparer.Ordinal));
        return draft is not null
            ? await book.PostJournalAsync(draft, ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>Reverse the invoice's posting. Null when there is nothing to
    /// reverse, or the reversal is already booked.</summary>
    public async Task<JournalEntry?> ReverseInvoiceAsync(
        string number, DateOnly on, CancellationToken ct = default)
    {
        var entries = await book.JournalBySourceAsync(
            InvoicesSource, number, ct).ConfigureAwait(false);
        var posted = entries.FirstOrDefault(e => e.ReversalOf is null);
        // A second reversal is refused once any entry already points back at the posting, so
        // voiding twice books nothing more.
        if (posted is null || entries.Any(e => e.ReversalOf == posted.Id)) return null;
        return await book.PostJournalAsync(JournalService.ReversalOf(posted, on), ct)
            .ConfigureAwait(false);
    }
}
