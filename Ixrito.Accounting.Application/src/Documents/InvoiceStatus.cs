/*
 * Lists the states an invoice can hold, from draft through void.
 */
namespace Ixrito.Accounting.Application.Documents;

public enum InvoiceStatus
{
	Draft,
	Sent,
	Paid,
	Void
}
