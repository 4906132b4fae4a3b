/*
 * Lists the filters an account list can be narrowed by.
 */
namespace Ixrito.Accounting.Application.Ledger;

public enum AccountFilter
{
	Active,
	All,
	Archived
}
