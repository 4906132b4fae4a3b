namespace Ixrito.Communications.Application.Dashboard;

/// <summary>How far back a dashboard query looks.</summary>
public enum Period
{
    /// <summary>
    /// Separate from ReportPeriod, which also offers Quarter; dashboard queries stop at Month.
    /// </summary>
    Day,
    Week,
    Month,
}
