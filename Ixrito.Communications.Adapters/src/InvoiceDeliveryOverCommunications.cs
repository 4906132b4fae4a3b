using Ixrito.Accounting.Application.Documents;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;

namespace Ixrito.Communications.Adapters;

/// <summary>
/// Email delivery, where "send" means FILE A MESSAGE.
/// </summary>
/// <remarks>
/// <para>
/// A send that is filed becomes an <see cref="OutgoingMessage"/>; the Accounting module calls exactly
/// one method and finds out nothing about queues or relays.
/// </para>
/// <para>
/// <b>What it must not be mistaken for.</b> It is <b>queued</b>, not <b>delivered</b>. A filed
/// message may not have been transmitted when this returns, and this returning does not mean it was.
/// </para>
/// </remarks>
public sealed class InvoiceDeliveryOverCommunications : IInvoiceDelivery
{
    /// <summary>
    /// Set once in the constructor and never reassigned.
    /// </summary>
    private IMessageDispatcher _dispatcher;

    /// <summary>
    /// The return tag stamped on an outgoing invoice.
    /// </summary>
    public const string ReturnTag = "inv";

    /// <summary>The module named on the outgoing row. Not a literal at the call site.</summary>
    public const string ModuleName = "Accounting";

    /// <summary>
    /// Files invoices through <paramref name="dispatcher"/>.
    /// </summary>
    /// <param name="dispatcher">The send path.</param>
    public InvoiceDeliveryOverCommunications(IMessageDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    /// <inheritdoc />
    /// <remarks>
    /// <c>Sent(id)</c> when the dispatcher accepted it, carrying the filed message's
    /// <see cref="Message.Id"/>; refused when the filed message could not be routed.
    /// </remarks>
    public async Task<DeliveryOutcome> SendAsync(
        InvoiceDetail invoice,
        string toAddress,
        CancellationToken ct = default)
    {
        // No address: refuse rather than file a message to nobody.
        if (toAddress.Length == 0)
        {
            return DeliveryOutcome.Refused("Invoice " + invoice.Summary.Number + " has no address to send to.");
        }

        Message filed = await _dispatcher.DispatchAsync(
            new OutgoingMessage(
                Module: ModuleName,
                To: new Recipient(toAddress, invoice.Summary.Customer),
                Subject: Subject(invoice),
                Body: Body(invoice),
                ReturnPathTag: ReturnTag),
            ct).ConfigureAwait(false);

        // Only the two states that end without delivery count as refusals (a suppressed address is
        // filed as Bounced). Every other state, including one not yet transmitted, is reported as Sent.
        return filed.State is MessageState.Bounced or MessageState.Failed
            ? DeliveryOutcome.Refused(filed.LastResponse ?? filed.State.ToString())
            : DeliveryOutcome.Sent(filed.Id);
    }

    /// <summary>
    /// Example: number 1042, amount 1234.5, due the 3rd of March gives "Invoice 1042 — 1,234.50 due
    /// 3 Mar 2025". N2 and the month name follow the current culture.
    /// </summary>
    internal static string Subject(InvoiceDetail invoice)
        => $"Invoice {invoice.Summary.Number} — {invoice.Summary.Amount:N2} due {invoice.Summary.Due:d MMM yyyy}";

    /// <remarks>
    /// Plain text, built rather than rendered: this is the BODY of the mail.
    /// </remarks>
    internal static string Body(InvoiceDetail invoice)
    {
        InvoiceSummary summary = invoice.Summary;
        // One indented row per line item. An invoice with no lines leaves two blank lines back to
        // back before the totals.
        IEnumerable<string> lineItems = invoice.Lines.Select(
            static l => $"  {l.Description}  —  {l.Quantity:N2} x {l.UnitPrice:N2} = {l.Amount:N2}");

        string[] lines =
        [
            "Invoice " + summary.Number,
            $"Issued {summary.Issued:d MMM yyyy}, due {summary.Due:d MMM yyyy}",
            "",
            .. lineItems,
            "",
            $"Total {summary.Amount:N2}",
            $"Outstanding {summary.Outstanding:N2}",
        ];

        return string.Join(Environment.NewLine, lines);
    }
}
