namespace Ixrito.DataFactory.Application.Monitoring;

/// <summary>
/// What a successful write proved — the rows it actually moved. A write is not a
/// success until it reports how many rows it wrote; this is that report.
/// </summary>
public sealed record ActivityOutcome(long RowsWritten);
