/*
 * Sends one invoice to one address and returns the delivery outcome.
 */
namespace Ixrito.Accounting.Application.Documents;

public interface IInvoiceDelivery
{
	Task<DeliveryOutcome> SendAsync(InvoiceDetail invoice, string toAddress, CancellationToken ct = default);
}
