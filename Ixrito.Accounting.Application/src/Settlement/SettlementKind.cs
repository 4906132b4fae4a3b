/*
 * Names the three settlement kinds: receipt, payment and offset.
 */
namespace Ixrito.Accounting.Application.Settlement;

public enum SettlementKind
{
	Receipt,
	Payment,
	Offset
}
