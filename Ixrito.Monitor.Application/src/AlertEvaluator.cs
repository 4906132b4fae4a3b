namespace Ixrito.Monitor.Application;

/// <summary>
/// One pass of the alert rule: every open group the <see cref="AlertThreshold"/> says is worth paging
/// about goes to the <see cref="IAlertSink"/>, once. There is no loop here; whoever hosts the module
/// decides how often <see cref="EvaluateAsync"/> runs.
/// </summary>
/// <remarks>
/// The threshold is the stored one when a <see cref="IAlertThresholdStore"/> holds one, else the one
/// given, else <see cref="AlertThreshold.Default"/>. With an <see cref="IAlertHistory"/>, a group is
/// claimed before it is raised and recorded after, so two processes never page twice for one group;
/// without one, nothing is remembered between passes. With no sink there is nowhere to deliver, and a
/// pass raises nothing.
/// </remarks>
public sealed class AlertEvaluator
{
    /// <summary>How long a claim holds while its alert is delivered.</summary>
    public static readonly TimeSpan ClaimFor = TimeSpan.FromMinutes(5);

    private readonly IFaultStore _store;
    private readonly IAlertSink? _sink;
    private readonly IAlertHistory? _history;
    private readonly TimeProvider _clock;
    private readonly AlertThreshold? _threshold;
    private readonly IAlertThresholdStore? _thresholdStore;

    public AlertEvaluator(IFaultStore store, IAlertSink? sink, IAlertHistory? history, TimeProvider clock,
        AlertThreshold? threshold = null, IAlertThresholdStore? thresholdStore = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _sink = sink;
        _history = history;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _threshold = threshold;
        _thresholdStore = thresholdStore;
    }

    /// <summary>Raises every open group that passes the threshold and is not in its quiet span;
    /// returns the groups raised.</summary>
    public async Task<IReadOnlyList<FaultGroup>> EvaluateAsync(CancellationToken ct = default)
    {
        if (_sink is null) return [];
        var threshold = (_thresholdStore is null ? null : await _thresholdStore.GetAsync(ct).ConfigureAwait(false))
            ?? _threshold ?? AlertThreshold.Default;
        var groups = await _store.GroupsAsync(
            new FaultQuery(MinLevel: threshold.MinLevel, IncludeResolved: false, Take: int.MaxValue), ct).ConfigureAwait(false);

        List<FaultGroup> raised = [];
        foreach (var group in groups)
        {
            var now = _clock.GetUtcNow();
            var last = _history is null ? null : await _history.LastAlertedAsync(group.Fingerprint, ct).ConfigureAwait(false);
            if (!threshold.ShouldRaise(group, now, last)) continue;

            if (_history is null)
            {
                await _sink.RaiseAsync(group, ct).ConfigureAwait(false);
                raised.Add(group);
                continue;
            }

            var claimedUntil = now + ClaimFor;
            if (!await _history.TryClaimAsync(group.Fingerprint, last, now, claimedUntil, ct).ConfigureAwait(false)) continue;
            try
            {
                await _sink.RaiseAsync(group, ct).ConfigureAwait(false);
            }
            catch
            {
                // Not delivered: the claim is given back so the next pass tries again.
                await _history.ReleaseClaimAsync(group.Fingerprint, claimedUntil, CancellationToken.None).ConfigureAwait(false);
                throw;
            }
            await _history.RecordAlertedAsync(group.Fingerprint, now, ct).ConfigureAwait(false);
            raised.Add(group);
        }
        return raised;
    }
}
