/*
 * Lets the accounting code reach its host to show notices, ask for confirmation and set status
 * text. Notify defaults to Info severity.
 */
namespace Ixrito.Accounting.Application.Hosting;

public interface IAccountingHostServices
{
	void Notify(string message, AccountingNoticeSeverity severity = AccountingNoticeSeverity.Info);

	Task<bool> ConfirmAsync(string title, string body, string confirmLabel, CancellationToken ct = default);

	void SetStatus(string text);
}
