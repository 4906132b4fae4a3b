/*
 * Grades host notices, where Attention and Refused both equal Warning.
 */
namespace Ixrito.Accounting.Application.Hosting;

public enum AccountingNoticeSeverity
{
	Info,
	Success,
	Warning,
	Error,
	Attention = Warning,
	Confirmation = Success,
	Refused = Warning
}
