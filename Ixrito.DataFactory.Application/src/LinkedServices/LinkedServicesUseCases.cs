namespace Ixrito.DataFactory.Application.LinkedServices;

/// <summary>Result of probing a linked service's reachability. <see cref="Reason"/> explains a failure.</summary>
public sealed record ProbeResult(bool Reachable, string? Reason = null)
{
    /// <summary>A successful reachability probe.</summary>
    public static ProbeResult Ok { get; } = new(true);

    /// <summary>A failed probe carrying the reason.</summary>
    public static ProbeResult Failed(string reason) => new(false, reason);
}

/// <summary>A linked service in list/UI form; no credential material.</summary>
public sealed record LinkedServiceSummary(
    string Id,
    string Kind,
    string Endpoint,
    string AuthMethod,
    ServiceHealth Health,
    DateTimeOffset? LastTested);

/// <summary>A linked service with its used-by references and last failure; no credential material.</summary>
public sealed record LinkedServiceDetail(
    string Id,
    string Kind,
    string Endpoint,
    string AuthMethod,
    ServiceHealth Health,
    DateTimeOffset? LastTested,
    string? UnreachableReason,
    IReadOnlyList<string> UsedBy);
