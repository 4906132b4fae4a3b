/*
 * Asks the host to navigate to a destination and reports the outcome.
 */
namespace Ixrito.Accounting.Application.Hosting;

public interface IAccountingNavigator
{
	Task<NavigationOutcome> RequestAsync(AccountingDestination destination, CancellationToken ct = default);
}
