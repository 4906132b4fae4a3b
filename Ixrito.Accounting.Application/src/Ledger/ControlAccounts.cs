/*
 * Holds two constant account codes, one for receivables and one for payables.
 */
namespace Ixrito.Accounting.Application.Ledger;

public static class ControlAccounts
{
	public const string Receivable = "1-1200";

	public const string Payable = "2-2000";
}
