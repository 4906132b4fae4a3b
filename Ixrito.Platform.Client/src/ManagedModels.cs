/*
 * Immutable records describing versions, data connections, environments, security settings, teams
 * and business units; they hold no behaviour and compare by value.
 */
namespace Ixrito.Platform.Client;

public sealed record VersionSummary(string Id, int Number, DateTime CreatedAt, string CreatedBy);

public sealed record DataConnectionInfo(bool Configured, string Database);

/// <summary>
/// Only the first four values are required; the rest default to null or false when omitted.
/// </summary>
public sealed record EnvironmentSummary(
    string Id,
    string Name,
    DateTime CreatedAt,
    string DataTier,
    string? Type = null,
    string? Url = null,
    bool UrlIsDefault = false,
    string? UrlReason = null);

public sealed record SecurityConfigView(
    bool Enforcement,
    string BootstrapAdminOid,
    long ConfigVersion);

public sealed record TeamView(string Id, string Name, string BusinessUnitId, string EntraGroupId);

/// <summary>
/// Record equality compares Path by reference, not by its items.
/// </summary>
public sealed record BusinessUnitView(
    string Id,
    string Name,
    string? ParentId,
    IReadOnlyList<string> Path);
