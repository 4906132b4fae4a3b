/*
 * Sealed positional records for releases, release promotion results, app contents and product
 * rows, with promotion results nesting per-app results and their schema plans.
 */
namespace Ixrito.Platform.Client;

public sealed record ReleaseView(string Id, int Number, string Name, List<ReleaseEntryView> Entries, DateTime CreatedAt, string CreatedBy);

public sealed record ReleaseAppResult(string App, string AppId, int Version, SchemaPlanView Plan);

/// <summary>
/// Release is an int, like ReleaseView.Number, not the string Id.
/// </summary>
public sealed record ReleasePromoteResult(bool DryRun, int Release, string ToEnvironment, List<ReleaseAppResult> Apps);

/// <summary>
/// Version is nullable, so app contents can have no version.
/// </summary>
public sealed record AppContentsView(
    string App, string AppId, int? Version,
    List<string> Forms, List<EntityContentView> Entities, List<string> Roles, List<string> Connectors);

public sealed record ProductRow(
    string Id, string Name, string? AppId, string? AppName,
    int? LatestVersion, DateTime CreatedAt, string CreatedBy);
