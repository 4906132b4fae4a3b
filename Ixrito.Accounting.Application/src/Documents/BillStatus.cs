/*
 * Lists bill statuses, where Draft and Pending are aliases of ToApprove.
 */
namespace Ixrito.Accounting.Application.Documents;

public enum BillStatus
{
	ToApprove,
	Approved,
	Scheduled,
	Paid,
	Draft = ToApprove,
	Pending = ToApprove
}
