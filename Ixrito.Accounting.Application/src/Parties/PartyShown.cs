/*
 * Lists party visibility filters, where Everything equals All and Inactive equals Archived.
 */
namespace Ixrito.Accounting.Application.Parties;

public enum PartyShown
{
	All,
	Active,
	Archived,
	Everything = All,
	ArchivedOnly = Archived,
	Inactive = Archived
}
