/*
 * Groups dashboard attention items under the filter values they belong to.
 */
namespace Ixrito.Accounting.Application.Dashboard;

public enum AttentionKind
{
	All,
	Invoices,
	Bills,
	Reconcile,
	Journal,
	/// <summary>
	/// Each alias equals an earlier member, for example OverdueInvoice and InvoiceOverdue both
	/// equal Invoices. A switch therefore cannot give them separate cases.
	/// </summary>
	None = All,
	OverdueInvoice = Invoices,
	InvoiceOverdue = Invoices,
	BillToApprove = Bills,
	BillDue = Bills,
	ReconciliationOpen = Reconcile,
	Unbalanced = Journal,
	UnbalancedEntry = Journal
}
