using Ixrito.Accounting.Application.Settlement;

namespace Ixrito.Accounting.Application.Documents;

/// <summary>An invoice as a list shows it.</summary>
public sealed record InvoiceSummary(
    string Number,
    string Customer,
    DateOnly Issued,
    DateOnly Due,
    decimal Amount,
    decimal Outstanding,
    InvoiceStatus Status)
{
    /// <summary>
    /// The person's name, when there is one. <see cref="Customer"/> is a tax number, and a
    /// tax number is how a customer is <em>identified</em> — it is not a label anyone speaks.
    /// </summary>
    public string CustomerName { get; init; } = "";

    /// <summary>
    /// What a document is called to a person: the customer's name where one is on file.
    /// Falls back to the tax number only where no name is on file, because a page is better
    /// labelled than not.
    /// </summary>
    public string CustomerLabel => CustomerName.Length > 0 ? CustomerName : Customer;

    /// <summary>Overdue is a date question, so it is asked against today rather than stored.</summary>
    public bool IsOverdue(DateOnly today) => Status == InvoiceStatus.Sent && Due < today;

    /// <summary>
    /// Counts whole days past Due, so an invoice due on day 100 and read on day 103 is 3 days
    /// overdue. It is zero on the due day itself, and for any status other than Sent.
    /// </summary>
    public int DaysOverdue(DateOnly today) => IsOverdue(today) ? today.DayNumber - Due.DayNumber : 0;

    /// <summary>The status pill — overdue is spoken over the stored status.</summary>
    public string Chip(DateOnly today) => IsOverdue(today) ? "Overdue" : Status.ToString();
}

/// <summary>What the clerk reads: what happened, in words they typed. Empty when the action took.</summary>
public sealed record InvoiceVoidResult(InvoiceDetail? Invoice, string Refusal);

/// <summary>The invoice and what it was for — enough to read and, while it is a draft, complete.</summary>
public sealed record InvoiceDetail(
    InvoiceSummary Summary,
    IReadOnlyList<DocumentLine> Lines)
{
    /// <summary>
    /// Delivery is not a positional parameter, so it is set with an initializer. A detail built
    /// without one carries null.
    /// </summary>
    public InvoiceDelivery? Delivery { get; init; }
}

/// <summary>When an invoice was sent, to whom, whether it was accepted, and what came back.</summary>
public sealed record InvoiceDelivery(DateTimeOffset At, string To, bool Accepted, string Detail);

/// <summary>What is owed, how many invoices are late, and how much they are worth.</summary>
public sealed record InvoiceTotals(decimal Outstanding, int OverdueCount, decimal OverdueValue);
