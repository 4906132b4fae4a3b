/*
 * Lists account kinds, with Revenue and OperatingIncome both equal to Income.
 */
namespace Ixrito.Accounting.Application.Ledger;

public enum AccountKind
{
	Asset,
	Liability,
	Equity,
	Income,
	Expense,
	Revenue = Income,
	OperatingIncome = Income,
	CostOfRevenue = Expense
}
