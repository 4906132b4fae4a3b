using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Markup.Storage;

/// <summary>An application — the stable container that versions chain under .</summary>
public sealed class AppRecord
{
    /// <summary>
    /// New records start with empty strings rather than null. This keeps the Id and Name non-null
    /// after construction.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Owner { get; set; }
    /// <summary>
    /// Null until the first publish. After that it points at the newest version, or at whichever
    /// version SetCurrentVersion last chose.
    /// </summary>
    public string? CurrentPublishedVersionId { get; set; }
    /// <summary>
    /// This is the highest number ever handed out. Publish takes it together with the numbers of
    /// the stored versions so that numbering never reuses a value.
    /// </summary>
    public int LastVersionNumber { get; set; }
    public string EnvironmentId { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>An immutable published snapshot of one app's definition.</summary>
public sealed class AppVersion
{
    public string Id { get; set; } = "";
    public string AppId { get; set; } = "";
    public int Number { get; set; }
    /// <summary>
    /// New versions take the runtime's current format version. Records on disk keep the version
    /// they were written with.
    /// </summary>
    public int FormatVersion { get; set; } = FormatVersions.Current;
    public IReadOnlyDictionary<string, string> Files { get; set; } = new Dictionary<string, string>();
    public DataManifest DataManifest { get; set; } = new();
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? IdempotencyKey { get; set; }
}

/// <summary>
/// Which persistence entities an app's data manifest references (spec §14.2).
/// </summary>
public sealed class DataManifest
{
    public int Version { get; set; } = 1;
    public List<string> Entities { get; set; } = new();
}
