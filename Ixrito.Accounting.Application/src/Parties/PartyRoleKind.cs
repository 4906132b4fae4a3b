/*
 * Lists the roles a party can take, customer or vendor.
 */
namespace Ixrito.Accounting.Application.Parties;

public enum PartyRoleKind
{
	Customer,
	Vendor
}
