/*
 * Exposes the accounting book to a chat agent as a fixed list of named tools, each pairing a
 * description and a read-only or "rw" tag with a delegate that returns plain text. The delegates
 * parse loose string arguments into enums, call the invoice, bill, report and dashboard services,
 * and format the results as lines, with amounts in fixed two-decimal form. Each call builds its
 * services from the book factory and takes the date from the injected clock. Bad arguments and
 * refusals from the services come back as message strings rather than exceptions. Three of the
 * read-write tools also carry a prompt asking the user to allow them.
 */
using System.Globalization;
using System.Linq;
using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Books;
using Ixrito.Accounting.Application.Dashboard;
using Ixrito.Accounting.Application.Documents;
using Ixrito.Chat.Agents.Abstractions;

namespace Ixrito.Accounting.Agents;

/// <summary>
/// Accounting's invoicing, billing, and reporting, exposed as agent tools.
/// </summary>
public sealed class AccountingToolset : IAgentToolSource
{
    /// <summary>
    /// A factory rather than an instance: tool delegates invoke it each time they build a service,
    /// so the book is resolved per call.
    /// </summary>
    private readonly Func<IBook> _book;
    private readonly TimeProvider _clock;

    public AccountingToolset(Func<IBook> book, TimeProvider clock)
    {
        _book = book;
        _clock = clock;
    }

    public string ModuleId => "accounting";

    public string Scope => "invoices, bills, payments, reports and the ledger";

    public bool Available => true;

    /// <summary>
    /// Built on first read and then reused from _tools.
    /// </summary>
    public IReadOnlyList<AgentToolDescriptor> Tools => _tools ??= Build();

    private IReadOnlyList<AgentToolDescriptor>? _tools;

    /// <summary>
    /// Recomputed on every read from the clock's local time, so the date follows the clock's time
    /// zone rather than UTC.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().Date);

    private IReadOnlyList<AgentToolDescriptor> Build() =>
    [
        new(
            "list_invoices",
            "Lists invoices. Optional filter: all, draft, sent, overdue, paid. Optional search over number and customer.",
            "read-only",
            async (string? filter = null, string? query = null, CancellationToken ct = default) =>
            {
                // A blank filter means All; unrecognised text returns a message listing the valid
                // names instead of throwing.
                if (!TryParse<InvoiceFilter>(filter, InvoiceFilter.All, out var parsed))
                {
                    return $"Unknown filter '{filter}'. One of: {Options<InvoiceFilter>()}.";
                }
                // A null search query is passed to the roster as an empty string.
                var rows = await Documents(ct).RosterAsync(parsed, query ?? "", Today, ct).ConfigureAwait(false);
                // One line per invoice, or a single message when the roster is empty.
                return rows.Count == 0 ? "No invoices match." : string.Join('\n', rows.Select(r => InvoiceRow(r, Today)));
            },
            null,
            true),

        new(
            "read_invoice",
            "Opens one invoice by number: status, amounts, and its lines.",
            "read-only",
            async (string number, CancellationToken ct) =>
                Render(await Documents(ct).OpenAsync(number, ct).ConfigureAwait(false), Today),
            null,
            true),

        new(
            "invoice_totals",
            "The ledger-wide receivables band: outstanding, overdue count, overdue value. Filter-invariant.",
            "read-only",
            async (CancellationToken ct) =>
            {
                // The totals call takes no filter or query, so the figures cover every invoice in
                // the book.
                var t = await Documents(ct).TotalsAsync(ct).ConfigureAwait(false);
                return $"Outstanding {Money(t.Outstanding)} · {t.OverdueCount} overdue worth {Money(t.OverdueValue)}";
            },
            null,
            true),

        new(
            "accounting_dashboard",
            "The dashboard in one read: balances, net income for the current period, unbalanced entries, and the attention queue.",
            "read-only",
            async (CancellationToken ct) =>
                Render(await new DashboardService(_book()).LoadAsync(Today, AccountingPeriod.For(Today), ct).ConfigureAwait(false)),
            null,
            true),

        new(
            "run_accounting_report",
            "Runs a statement. statement: profitandloss, balancesheet, trialbalance. period e.g. 'Aug 2026'. basis: accrual or cash.",
            "read-only",
            async (string statement, string period, string basis, CancellationToken ct) =>
            {
                // The fallback is null, so a blank statement is not defaulted; it fails the parse
                // and gets the list of valid names, unlike basis, which defaults to Accrual.
                if (!TryParse(statement, (ReportStatement?)null, out var parsedStatement))
                {
                    return $"Unknown statement '{statement}'. One of: {Options<ReportStatement>()}.";
                }
                if (!TryParse<ReportBasis>(basis, ReportBasis.Accrual, out var parsedBasis))
                {
                    return $"Unknown basis '{basis}'. One of: {Options<ReportBasis>()}.";
                }
                var report = await new ReportService(_book()).RunAsync(parsedStatement, period, parsedBasis, false, ct).ConfigureAwait(false);
                // The basis line comes first, then each report line is indented two spaces per
                // depth level: depth 2, label Rent, amount 1200 gives "    Rent  1200.00".
                return string.Join('\n', new[] { report.BasisLine }.Concat(report.Lines.Select(l =>
                    new string(' ', l.Depth * 2) + l.Label + "  " + Money(l.Amount))));
            },
            null,
            false),

        new(
            "record_invoice_payment",
            "Records a payment against an invoice. The status flips and the receivable drops when it settles in full.",
            "rw",
            async (string number, decimal amount, CancellationToken ct) =>
            {
                // The reply echoes the amount given and then the invoice's status chip and
                // outstanding balance as returned after recording.
                var result = await Documents(ct).RecordPaymentAsync(number, amount, ct).ConfigureAwait(false);
                return $"Recorded {Money(amount)} against {number} — now {result.Summary.Chip(Today)}, " +
                       $"outstanding {Money(result.Summary.Outstanding)}.";
            },
            "Record a payment against this invoice — allow record_invoice_payment?",
            false),

        new(
            "void_invoice",
            "Voids an invoice. Irreversible; the number is kept, because a gap in a numbered sequence is a question.",
            "rw",
            async (string number, CancellationToken ct) =>
            {
                var result = await Documents(ct).VoidAsync(number, ct).ConfigureAwait(false);
                // A refusal string from the service is returned as is; otherwise the reply names
                // the invoice and its new status.
                return result.Refusal ?? $"{result.Invoice.Summary.Number} is now {result.Invoice.Summary.Status}.";
            },
            "Void an invoice (irreversible) — allow void_invoice?",
            false),

        new(
            "approve_bill",
            "Approves a bill for payment, by number. The service may refuse — the refusal is returned verbatim.",
            "rw",
            async (string number, CancellationToken ct) =>
            {
                var service = new BillService(_book(), null);
                // The roster is searched with the number as the query, and the exact
                // case-insensitive number match below picks the bill; with no match a message is
                // returned and nothing is approved.
                var bills = await service.RosterAsync(null, number, ct).ConfigureAwait(false);
                var bill = bills.FirstOrDefault(b => b.Number.Equals(number, StringComparison.OrdinalIgnoreCase));
                if (bill is null) { return $"No bill numbered '{number}'."; }
                var refusal = await service.ApproveAsync(bill, ct).ConfigureAwait(false);
                // A null refusal from ApproveAsync means the approval went through.
                return refusal is null ? $"{bill.Number} approved." : "Not approved: " + refusal;
            },
            "Approve a bill for payment — allow approve_bill?",
            false),
    ];

    /// <summary>
    /// Builds a fresh InvoiceService on each call from the book factory; the token is not used
    /// here.
    /// </summary>
    private InvoiceService Documents(CancellationToken ct) => new(_book(), null, null);

    /// <summary>
    /// Invariant culture with no grouping separator, so 1234.5 prints as "1234.50" and -5 as
    /// "-5.00" whatever the host locale.
    /// </summary>
    internal static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    internal static string InvoiceRow(InvoiceSummary i, DateOnly today) =>
        $"{i.Number}  {i.CustomerLabel}  {Money(i.Amount)}  outstanding {Money(i.Outstanding)}  {i.Chip(today)}";

    /// <summary>
    /// Output is the summary row, a line with issue and due dates, then one indented line per
    /// invoice line.
    /// </summary>
    internal static string Render(InvoiceDetail detail, DateOnly today)
    {
        return string.Join('\n', new[]
        {
            InvoiceRow(detail.Summary, today),
            $"Issued {detail.Summary.Issued:yyyy-MM-dd} · due {detail.Summary.Due:yyyy-MM-dd}",
        }.Concat(detail.Lines.Select(l => "  " + l.Description + "  " + Money(l.Amount))));
    }

    /// <summary>
    /// Three fixed lines, then one per unbalanced entry and one per attention item; empty
    /// collections add no lines.
    /// </summary>
    internal static string Render(DashboardSnapshot s) =>
        string.Join('\n', new[]
        {
            $"Book: {s.Book.Name}",
            $"Cash {Money(s.Balances.CashOnHand)} · receivable {Money(s.Balances.Receivable)} · payable {Money(s.Balances.Payable)} (as at {s.Balances.AsAt:yyyy-MM-dd})",
            "Net income " + s.ProfitAndLoss.Period.Label + ": " + Money(s.ProfitAndLoss.NetIncome),
        }.Concat(s.Unbalanced.Select(u => $"UNBALANCED {u.Key} out by {Money(u.OutBy)}"))
         .Concat(s.Attention.Select(a => $"Attention: {a.Title} — {a.Detail}")));

    /// <summary>
    /// Blank text falls back only when a fallback is given. Otherwise, IsDefined rejects numeric
    /// strings such as "7", which Enum.TryParse alone would accept as an undefined value.
    /// </summary>
    private static bool TryParse<T>(string? text, T? fallback, out T value) where T : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(text) && fallback.HasValue)
        {
            value = fallback.Value;
            return true;
        }
        return Enum.TryParse(text, ignoreCase: true, out value) && Enum.IsDefined(value);
    }

    /// <summary>
    /// The same lowercased names are listed in the error messages that the tools return.
    /// </summary>
    private static string Options<T>() where T : struct, Enum =>
        string.Join(", ", Enum.GetNames<T>().Select(n => n.ToLowerInvariant()));
}
