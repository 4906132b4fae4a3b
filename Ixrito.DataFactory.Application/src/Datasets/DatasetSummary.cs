namespace Ixrito.DataFactory.Application.Datasets;

/// <summary>
/// One card in the Datasets browse list - a dataset's identity, last
/// write time, row count, and a <see cref="Freshness"/> badge.
/// <see cref="LastWrite"/> can be absent; the badge still renders
/// rather than the card dropping off the list.
/// </summary>
/// <param name="Id">Dataset identifier, for example <c>sales.orders</c>.</param>
/// <param name="Source">Source system the dataset is ingested from, for
/// example <c>Azure SQL (salesdb)</c>.</param>
/// <param name="Format">Storage format, for example <c>Delta</c>.</param>
/// <param name="Rows">Row count.</param>
/// <param name="LastWrite">Last write time; <c>null</c> when it is
/// unknown.</param>
/// <param name="Freshness">Freshness badge.</param>
public sealed record DatasetSummary(
    string Id,
    string Source,
    string Format,
    long Rows,
    DateTimeOffset? LastWrite,
    Freshness Freshness);
