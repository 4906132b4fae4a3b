namespace Ixrito.Accounting.Application.Documents;

/// <summary>The outcome of sending an invoice: the updated detail and what the seam reported.</summary>
public sealed record InvoiceSendResult(InvoiceDetail Invoice, DeliveryOutcome Outcome);
