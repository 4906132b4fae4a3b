/*
 * Identifies each accounting module, with older names kept as aliases.
 */
namespace Ixrito.Accounting.Application.Hosting;

public enum AccountingModuleId
{
	Dashboard,
	ChartOfAccounts,
	Invoices,
	Bills,
	Reconcile,
	Journal,
	Reports,
	Organizations,
	Contacts,
	ChargeCodes,
	Rates,
	Settings,
	SampleLedgers,
	ReceivePayments,
	SendPayments,
	Offsets,
	/// <summary>
	/// Each alias shares its target's value, so RecordIncome and Invoices are the same module.
	/// RecordPayments opens ReceivePayments, not SendPayments.
	/// </summary>
	RecordIncome = Invoices,
	RecordPayables = Bills,
	IncomeAndExpenses = Reports,
	ManageAccountsAndTax = SampleLedgers,
	RecordPayments = ReceivePayments
}
