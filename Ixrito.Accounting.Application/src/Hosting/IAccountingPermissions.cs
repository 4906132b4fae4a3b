namespace Ixrito.Accounting.Application.Hosting;

/// <summary>
/// Answers whether a named action is allowed for the current context.
/// </summary>
public interface IAccountingPermissions
{
	bool IsAllowed(string action);
}
