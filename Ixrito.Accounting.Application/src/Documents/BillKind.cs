/*
 * Lists the kinds a bill can be: invoice, credit or expense.
 */
namespace Ixrito.Accounting.Application.Documents;

public enum BillKind
{
	Invoice,
	Credit,
	Expense
}
