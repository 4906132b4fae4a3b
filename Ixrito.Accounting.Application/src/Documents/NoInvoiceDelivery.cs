namespace Ixrito.Accounting.Application.Documents;

/// <summary>The delivery place used when no message transport is wired: every send is refused, with a reason.
/// So the app keeps running, and sending invoices becomes possible the moment a module supplies another
/// <see cref="IInvoiceDelivery"/>.</summary>
public sealed class NoInvoiceDelivery : IInvoiceDelivery
{
    /// <summary>
    /// Never throws, so callers handle a refusal like any other outcome.
    /// </summary>
    public Task<DeliveryOutcome> SendAsync(InvoiceDetail invoice, string toAddress, CancellationToken ct = default)
        => Task.FromResult(DeliveryOutcome.Refused("This app has no message transport wired, so nothing was sent."));
}
