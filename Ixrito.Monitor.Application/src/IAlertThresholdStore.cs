namespace Ixrito.Monitor.Application;

/// <summary>
/// The fault module's editable settings - how loud the alerts are.
/// </summary>
public interface IAlertThresholdStore
{
    /// <summary>The stored threshold, or <see langword="null"/> when nothing has been stored yet.</summary>
    Task<AlertThreshold?> GetAsync(CancellationToken ct = default);

    /// <summary>
    /// Once saved, GetAsync returns this value instead of null.
    /// </summary>
    Task SaveAsync(AlertThreshold threshold, CancellationToken ct = default);
}
