namespace Ixrito.Accounting.Application.Dashboard;

/// <summary>
/// All is the first member, so it is the default value.
/// </summary>
public enum AttentionKind
{
	All,
	Invoices,
	Bills,
	Reconcile,
	Journal
}
