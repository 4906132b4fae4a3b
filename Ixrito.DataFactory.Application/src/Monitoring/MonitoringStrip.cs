namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// The health strip the portal runs on: the day's runs, rows moved, linked
/// services reachable, and failures. It is the first thing an operator reads.
/// </summary>
public sealed record MonitoringStrip(
    int RunsToday, long RowsMoved, int ServicesReachable, int ServicesTotal, int Failures);
