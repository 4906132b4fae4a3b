namespace Ixrito.Communications.Application.Reporting;

/// <summary>One delivery module's figures for one period.</summary>
public sealed record ModuleReport(
    string Module,
    int Accepted,
    int Delivered,
    int Bounced,
    int Failed,
    TimeSpan? MedianLatency)
{
    /// <summary>Bounced as a fraction of accepted — <c>null</c> before anything was accepted.</summary>
    public double? BounceRate => Accepted == 0 ? null : (double) Bounced / Accepted;
}

/// <summary>Every figure one period's report shows.</summary>
public sealed record Report(
    ReportPeriod Period,
    IReadOnlyList<ModuleReport> Modules)
{
    /// <summary>
    /// An empty Modules list sums to 0, which Subhead shows as "nothing accepted". Because Subhead
    /// divides by this total, the shares are weighted by volume: 10 of 1,000 and 5 of 10 bounced
    /// give 1.49%, not an averaged 25.5%.
    /// </summary>
    public int Accepted => Modules.Sum(m => m.Accepted);
    /// <summary>
    /// The int Sum is checked, so a total past int.MaxValue throws OverflowException instead of
    /// wrapping.
    /// </summary>
    public int Bounced => Modules.Sum(m => m.Bounced);
    public int Failed => Modules.Sum(m => m.Failed);

    /// <summary>The period's label as the reports read.</summary>
    public static string Label(ReportPeriod period) => period switch
    {
        ReportPeriod.Week => "This week",
        ReportPeriod.Month => "This month",
        _ => "This quarter",
    };

    /// <summary>The body's one-line count — the period, the accepted, the bounce and failure shares.</summary>
    public string Subhead => Accepted == 0
        ? Label(Period).ToLowerInvariant() + " · nothing accepted"
        : $"{Label(Period).ToLowerInvariant()} · {Accepted:N0} accepted · {100.0 * Bounced / Accepted:0.00}% bounced · {100.0 * Failed / Accepted:0.00}% failed";
}
