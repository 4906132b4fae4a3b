namespace Ixrito.Communications.Application.Reporting;

/// <summary>The calendar windows reports run over.</summary>
public enum ReportPeriod
{
    /// <summary>Seven days back from now.</summary>
    Week,

    /// <summary>One calendar month back from now.</summary>
    Month,

    /// <summary>Three calendar months back from now.</summary>
    Quarter,
}
