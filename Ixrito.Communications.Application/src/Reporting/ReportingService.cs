namespace Ixrito.Communications.Application.Reporting;

using System.Linq;

using Ixrito.Communications.Application.Messages;

/// <summary>
/// Building the communications report from the message store.
///
/// <para>
/// <see cref="TimeProvider"/> is carried so that the reporting window is decided against an
/// injectable clock rather than <c>DateTimeOffset.UtcNow</c>.
/// </para>
/// </summary>
public sealed class ReportingService(IMessageStore messages, TimeProvider clock)
{
    /// <summary>
    /// The start of <paramref name="period"/> ending at <paramref name="now"/> — the store's
    /// <c>ReportAsync</c> takes it as its lower bound.
    /// </summary>
    public static DateTimeOffset Since(ReportPeriod period, DateTimeOffset now) => period switch
    {
        ReportPeriod.Week => now.AddDays(-7),
        ReportPeriod.Month => now.AddMonths(-1),
        _ => now.AddMonths(-3),
    };

    /// <summary>
    /// The period handed in is echoed back on <see cref="Report.Period"/> unchanged. Rows are
    /// ordered by accepted count, highest first, then by module name.
    /// </summary>
    public async Task<Report> LoadAsync(ReportPeriod period, CancellationToken ct = default)
    {
        // The clock is read once, so the window is fixed for the whole query; for a Month at 31
        // March the lower bound is 28 or 29 February, since AddMonths clamps the day.
        var rows = await messages.ReportAsync(Since(period, clock.GetUtcNow()), ct).ConfigureAwait(false);

        var ordered = new List<ModuleReport>();
        // Ordinal comparison keeps ties in a culture-independent order, so the same data always
        // sorts the same way.
        ordered.AddRange(rows.OrderByDescending(r => r.Accepted).ThenBy(r => r.Module, StringComparer.Ordinal));

        return new Report(period, ordered.AsReadOnly());
    }
}
