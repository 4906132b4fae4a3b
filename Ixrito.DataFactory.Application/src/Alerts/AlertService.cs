using Ixrito.DataFactory.Application.Datasets;

namespace Ixrito.DataFactory.Application.Alerts;

/// <summary>
/// Raises operational alerts from anywhere in the server (a probe that found a failing store, another that
/// found a stale feed) and surfaces the queue to the control plane. One service for both because the two are
/// the same thing to an operator: something needs a pair of eyes on it.
/// </summary>
public sealed class AlertService
{
    /// <summary>
    /// The store is the record of truth; delivery is optional and may be null.
    /// </summary>
    private readonly IAlertStore _store;
    private IAlertDelivery? _delivery;

    public AlertService(IAlertStore store, IAlertDelivery? delivery = null)
    {
        _store = store;
        _delivery = delivery;
    }

    /// <summary>Whether an email transport is wired. The Alerts screen reports this rather than assuming it.</summary>
    public bool Delivers => _delivery is not null;

    /// <summary>Record, then deliver only on a rising edge. Returns whether the alert was new.</summary>
    public async Task<bool> RaiseAsync(Alert alert, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(alert);

        // The store decides whether this is a rising edge; a repeat raise of an alert still firing
        // returns false here and sends nothing.
        var isNew = await _store.RaiseAsync(alert, ct).ConfigureAwait(false);
        if (!isNew)
        {
            return false;
        }

        // With no transport the alert is still recorded and listed; only the e-mail is skipped.
        if (_delivery is not null)
        {
            // Delivery runs after the store write, so a failing send throws to the caller but
            // leaves the alert recorded.
            await _delivery.SendAsync(alert, ct).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>The inbox rule: anything still firing must be seen. Acknowledging clears it from here.</summary>
    public async Task<IReadOnlyList<Alert>> ListAsync(AlertFilter filter = AlertFilter.Firing, CancellationToken ct = default)
    {
        // Filtering happens in memory over every stored alert, so each call reads the whole store.
        var all = await _store.ListAsync(ct).ConfigureAwait(false);
        var kept = new List<Alert>();
        foreach (var alert in all)
        {
            // Cleared alerts drop out of both Firing and Acknowledged; only All keeps them.
            var keep = filter switch
            {
                AlertFilter.Firing       => !alert.Acknowledged && !alert.Cleared,
                AlertFilter.Acknowledged => alert.Acknowledged && !alert.Cleared,
                _                        => true,
            };
            if (keep)
            {
                kept.Add(alert);
            }
        }

        return kept;
    }

    /// <summary>Acknowledge (or un-acknowledge) an alert.</summary>
    public Task SetAcknowledgedAsync(string id, bool acknowledged, CancellationToken ct = default)
        => _store.SetAcknowledgedAsync(id, acknowledged, ct);

    /// <summary>How many things need attention. The nav-rail count; zero hides the badge.</summary>
    public async Task<int> FiringCountAsync(CancellationToken ct = default)
        => (await ListAsync(AlertFilter.Firing, ct).ConfigureAwait(false)).Count;
}

/// <summary>Which alerts a view wants.</summary>
public enum AlertFilter
{
    Firing,
    Acknowledged,
    All,
}
