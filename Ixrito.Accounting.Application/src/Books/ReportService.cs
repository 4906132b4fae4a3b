
/*
 * Runs reports and holds helpers for comparatives and export. RunAsync hands every argument
 * unchanged to the book it was built with. The two static helpers need no book, so callers can use
 * them before or after a run.
 */
namespace Ixrito.Accounting.Application.Books;

public sealed class ReportService
{
	private readonly IBook book;

	public ReportService(IBook book)
	{
		this.book = book;
	}

	public Task<Report> RunAsync(ReportStatement statement, string period, ReportBasis basis, bool comparative, CancellationToken ct = default)
	{
		return book.ReportAsync(statement, period, basis, comparative, ct);
	}

	/// <summary>
	/// The trial balance check comes first, so a trial balance is refused even when a prior period
	/// exists. Reason is null only when a comparative is available.
	/// </summary>
	public static (bool ComparativeAvailable, string? Reason) ComparativeState(ReportStatement statement, bool hasPriorPeriod)
	{
		if (statement == ReportStatement.TrialBalance)
		{
			return (ComparativeAvailable: false, Reason: "A trial balance is a point in time — there is no period to compare it with.");
		}
		if (!hasPriorPeriod)
		{
			return (ComparativeAvailable: false, Reason: "This is the first period in the book.");
		}
		return (ComparativeAvailable: true, Reason: null);
	}

	/// <summary>
	/// The basis line comes first, then one line per report line, in order. Each line is indented
	/// two spaces per depth level, with a tab before the amount. For example, depth 2, "Rent" and
	/// 1200.5 give four spaces, then "Rent", a tab, and "1,200.50" under an en-US culture.
	/// </summary>
	public static IReadOnlyList<string> Export(Report report)
	{
		List<string> list = [report.BasisLine];
		list.AddRange(report.Lines.Select(l => $"{new string(' ', l.Depth * 2)}{l.Label}\t{l.Amount:N2}"));
		return list.AsReadOnly();
	}
}
