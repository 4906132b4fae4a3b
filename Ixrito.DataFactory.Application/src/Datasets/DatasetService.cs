namespace Ixrito.DataFactory.Application.Datasets;

/// <summary>
/// The dataset inventory (§6.2), built as far as the persistence it reads.
///
/// It keeps no state; every call goes to the store.
///
/// *List datasets* reads the refresh-time index — which dataset, whose it is, where it
/// stands — never the opaque metadata.
/// </summary>
public sealed class DatasetService
{
    private readonly IDatasetStore _store;

    public DatasetService(IDatasetStore store)
    {
        _store = store;
    }

    /// <summary>
    /// Lists the inventory, narrowed by the freshness filter and the free-text search —
    /// which reads the index's own fields only, never the opaque metadata.
    /// </summary>
    public async Task<IReadOnlyList<DatasetSummary>> ListAsync(
        DatasetFilter filter = DatasetFilter.All,
        string? search = null,
        CancellationToken ct = default)
    {
        var all = await _store.ListAsync(ct).ConfigureAwait(false);
        // Both filters read only the summary's own fields, and a null or whitespace search keeps
        // every row.
        return all
            .Where(d => Matches(d, filter))
            .Where(d => MatchesSearch(d, search))
            .ToArray();
    }

    /// <summary>
    /// What the list says when it is empty (§6.2) — "no datasets yet", where that is
    /// what it means, and "nothing matches" where the list is simply filtered away.
    /// </summary>
    public static string EmptyMessage(bool anyExist) => anyExist
        ? "No dataset matches this filter and search."
        : "No datasets yet";

    /// <summary>
    /// One dataset's detail (§6.2), as the store reports it.
    /// </summary>
    public Task<DatasetDetail> DetailAsync(string id, CancellationToken ct = default) =>
        _store.DetailAsync(id, ct);

    /// <summary>
    /// The pipelines that use this dataset (§6.2), as the store reports them.
    /// </summary>
    public Task<IReadOnlyList<string>> UsedInAsync(string id, CancellationToken ct = default) =>
        _store.UsedInAsync(id, ct);

    /// <summary>
    /// Matching is a case-insensitive substring test on id, source or format, so "csv" matches
    /// "CSV".
    /// </summary>
    private static bool MatchesSearch(DatasetSummary d, string? q) =>
        string.IsNullOrWhiteSpace(q)
        || d.Id.Contains(q, StringComparison.OrdinalIgnoreCase)
        || d.Source.Contains(q, StringComparison.OrdinalIgnoreCase)
        || d.Format.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any filter value other than Fresh or Stale passes every dataset through.
    /// </summary>
    private static bool Matches(DatasetSummary d, DatasetFilter filter) => filter switch
    {
        DatasetFilter.Fresh => d.Freshness == Freshness.Fresh,
        DatasetFilter.Stale => d.Freshness == Freshness.Stale,
        _ => true,
    };
}
