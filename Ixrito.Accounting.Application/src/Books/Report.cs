namespace Ixrito.Accounting.Application.Books;

/// <summary>
/// The built report: the statement the caller asked for over a date range, laid out
/// top to bottom.
/// </summary>
/// <param name="Statement">The statement being presented.</param>
/// <param name="Period">The period it is presented for, in the caller's terms.</param>
/// <param name="Basis">The accounting method the figures are derived under.</param>
/// <param name="From">The first day of the period.</param>
/// <param name="To">The last day of the period.</param>
/// <param name="Lines">Every section of the statement, in the order it is printed.</param>
/// <param name="Comparative">
/// The same statement over a comparison period, when one was requested.
/// </param>
public sealed record Report(
    ReportStatement Statement,
    string Period,
    ReportBasis Basis,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<ReportLine> Lines,
    IReadOnlyList<ReportLine>? Comparative = null)
{
    /// <summary>
    /// The statement named for a heading – "profit and loss" rather than the enum.
    /// A rewording of <see cref="Statement"/>, not a different axis.
    /// </summary>
    public string StatementName => Statement switch
    {
        ReportStatement.ProfitAndLoss => "Profit and loss",
        ReportStatement.BalanceSheet => "Balance sheet",
        ReportStatement.TrialBalance => "Trial balance",
        _ => Statement.ToString()
    };

    /// <summary>
    /// One line a print header carries into every page: which statement this is, which
    /// period and basis, and the dates they cover.
    /// </summary>
    public string BasisLine =>
        $"{StatementName} · {Period} · {Basis} basis · {From:d MMM yyyy} to {To:d MMM yyyy}";
}
