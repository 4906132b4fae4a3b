namespace Ixrito.DataFactory.Application.Datasets;

/// <summary>
/// Where datasets are kept — and, crucially, how a write is recorded against the ones deployed here.
/// </summary>
public interface IDatasetStore
{
    /// <summary>Every known dataset.</summary>
    Task<IReadOnlyList<DatasetSummary>> ListAsync(CancellationToken ct = default);

    /// <summary>One dataset's schema and sample rows.</summary>
    Task<DatasetDetail> DetailAsync(string id, CancellationToken ct = default);

    /// <summary>The write-confirmation reverse-lookup: which pipelines produce this dataset.</summary>
    Task<IReadOnlyList<string>> UsedInAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// A pipeline just wrote this dataset: move its last-written forward to <paramref name="at"/> and log the run.
    /// Returns false, without writing anything, if the id is not a deployed dataset.
    /// </summary>
    Task<bool> RecordWriteAsync(string id, DateTimeOffset at, CancellationToken ct = default);
}
