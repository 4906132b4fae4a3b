namespace Ixrito.DataFactory.Application.LinkedServices;

/// <summary>
/// Where linked services are kept, and where connection tests are recorded. Load and save,
/// nothing more.
/// </summary>
public interface ILinkedServiceStore
{
    /// <summary>
    /// Summaries for the list; the full definition comes from DetailAsync.
    /// </summary>
    Task<IReadOnlyList<LinkedServiceSummary>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes the same id that RecordTestAsync records a test against.
    /// </summary>
    Task<LinkedServiceDetail> DetailAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Record the result of a connection test against the saved definition and log it.
    /// </summary>
    Task RecordTestAsync(string id, ServiceHealth health, string? reason, DateTimeOffset at,
                         CancellationToken ct = default);
}
