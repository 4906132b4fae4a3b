/*
 * Lists the filters an invoice list can be narrowed by.
 */
namespace Ixrito.Accounting.Application.Documents;

public enum InvoiceFilter
{
	All,
	Draft,
	Sent,
	Overdue,
	Paid
}
