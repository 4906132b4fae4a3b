using System.Net.Http.Json;

namespace Ixrito.Platform.Client;

/// <summary>One row of the app's changeset history.</summary>
public sealed record ChangesetRow(string Id, string AppId, string Name, string Status, int Files, int Removed, DateTime CreatedAt, string CreatedBy);

/// <summary>What a roll-up applied to mint the next version's tree.</summary>
public sealed record RollupResultView(int Version, string VersionId, string StagingEnvironment, int RolledUp, List<string> Warnings);

/// <summary>A release visible to a consumer environment — one version's applied tree.</summary>
public sealed record ReleaseEntryView(string AppId, string AppName, string VersionId, int VersionNumber);
