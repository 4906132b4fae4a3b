using Ixrito.DataFactory.Application.Datasets;

namespace Ixrito.DataFactory.Application.Alerts;

/// <summary>
/// Where alerts are remembered. The portal's only copy — nothing is emailed without a mapping and a way to
/// send, but the inbox always works.
/// </summary>
public interface IAlertStore
{
    /// <summary>Every alert.</summary>
    Task<IReadOnlyList<Alert>> ListAsync(CancellationToken ct = default);

    /// <summary>Acknowledge (or un-acknowledge) one alert.</summary>
    Task SetAcknowledgedAsync(string id, bool acknowledged, CancellationToken ct = default);

    /// <summary>
    /// Record an alert as firing — and raise it AT MOST ONCE while it is. A probe running every few minutes
    /// against a store that stays down must leave one row, not a thousand: the inbox's whole value is that what
    /// is in it still matters.
    /// </summary>
    /// <returns>True only on a genuine rising edge (the caller then notifies by email).</returns>
    Task<bool> RaiseAsync(Alert alert, CancellationToken ct = default);
}

/// <summary>Sends a newly raised alert on to its recipients.</summary>
public interface IAlertDelivery
{
    /// <summary>
    /// Called only for an alert the store reported as new, so one firing alert is sent at most
    /// once.
    /// </summary>
    Task SendAsync(Alert alert, CancellationToken ct = default);
}
