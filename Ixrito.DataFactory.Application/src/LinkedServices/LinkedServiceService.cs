using System.Text.RegularExpressions;

namespace Ixrito.DataFactory.Application.LinkedServices;

/// <summary>
/// The linked services: listed and read from the store, and tested — a TCP handshake to the
/// service's endpoint through the <see cref="IEndpointProbe"/>, its outcome recorded on the service
/// with the time and, for a failure, the reason.
/// </summary>
public sealed class LinkedServiceService(ILinkedServiceStore store, IEndpointProbe probe, TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    /// <summary>Every linked service.</summary>
    public Task<IReadOnlyList<LinkedServiceSummary>> ListAsync(CancellationToken ct = default) => store.ListAsync(ct);

    /// <summary>One linked service with what uses it, or null when there is none by that id.</summary>
    public async Task<LinkedServiceDetail?> DetailAsync(string id, CancellationToken ct = default) =>
        await store.DetailAsync(id, ct).ConfigureAwait(false);

    /// <summary>Tests one service's endpoint and records the outcome. Throws
    /// <see cref="KeyNotFoundException"/> for an id that names no service.</summary>
    public async Task<ServiceHealth> TestAsync(string id, CancellationToken ct = default)
    {
        var service = await store.DetailAsync(id, ct).ConfigureAwait(false)
            ?? throw new KeyNotFoundException($"No linked service {id}.");
        var result = await probe.ProbeAsync(service.Kind, service.Endpoint, ct).ConfigureAwait(false);
        var health = result.Reachable ? ServiceHealth.Reachable : ServiceHealth.Unreachable;
        await store.RecordTestAsync(id, health, result.Reachable ? null : result.Reason ?? "The endpoint did not answer.",
            _clock.GetUtcNow(), ct).ConfigureAwait(false);
        return health;
    }

    /// <summary>Tests every service at once and records each outcome; returns each service's health.</summary>
    public async Task<IReadOnlyList<(string Id, ServiceHealth Health)>> TestAllAsync(CancellationToken ct = default)
    {
        var all = await store.ListAsync(ct).ConfigureAwait(false);
        var tests = all.Select(async s => (s.Id, await TestAsync(s.Id, ct).ConfigureAwait(false))).ToArray();
        return await Task.WhenAll(tests).ConfigureAwait(false);
    }

    /// <summary>
    /// Whether a value carries a credential — a password, key, token or signature in a connection
    /// string or query, or a user's password in a URL — so it is never put on screen.
    /// </summary>
    public static bool LooksLikeASecret(string? value) =>
        !string.IsNullOrWhiteSpace(value) && (SecretSetting().IsMatch(value) || UrlPassword().IsMatch(value));

    private static readonly Regex SecretSettingPattern = new(@"(?:^|[;?&\s])\s*(?:password|pwd|passwd|secret|client[_ ]?secret|account[_ ]?key|shared[_ ]?access[_ ]?key|sharedaccesssignature|access[_ ]?token|api[_ ]?key|token|sig)\s*=",
        RegexOptions.IgnoreCase);
    private static Regex SecretSetting() => SecretSettingPattern;

    private static readonly Regex UrlPasswordPattern = new(@"^[a-z][a-z0-9+.\-]*://[^/@\s:]+:[^/@\s]+@", RegexOptions.IgnoreCase);
    private static Regex UrlPassword() => UrlPasswordPattern;
}
