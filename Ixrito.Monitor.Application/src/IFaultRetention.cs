namespace Ixrito.Monitor.Application;

/// <summary>
/// The fault module's editable settings - how long a fault survives.
/// </summary>
public interface IFaultRetention
{
    /// <summary>The stored retention, or <see langword="null"/> when nothing has been stored yet.</summary>
    Task<TimeSpan?> GetAsync(CancellationToken ct = default);

    /// <summary>
    /// Overwrites whatever retention was stored; after the first call GetAsync no longer returns
    /// null.
    /// </summary>
    Task SetAsync(TimeSpan retention, CancellationToken ct = default);
}
