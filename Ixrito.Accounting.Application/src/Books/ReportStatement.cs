/*
 * Lists the statements a report can produce, including a trial balance.
 */
namespace Ixrito.Accounting.Application.Books;

public enum ReportStatement
{
	ProfitAndLoss,
	BalanceSheet,
	TrialBalance
}
