/*
 * Names the two bases a report can be run on, accrual or cash.
 */
namespace Ixrito.Accounting.Application.Books;

public enum ReportBasis
{
	Accrual,
	Cash
}
