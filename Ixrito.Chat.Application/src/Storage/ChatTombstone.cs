namespace Ixrito.Chat.Storage;

/// <summary>
/// Record that something in the chat was deleted, so that the other
/// device does not re-create it during a pull. Kind is one of
/// "session" | "project" | "agent" | "runner" | "schedule" | "workflow".
///
/// Tombstones expire after 30 days — a device that has been offline
/// for that long should do a full re-import instead of a sync.
/// </summary>
public sealed record ChatTombstone(string Kind, string Id, DateTime DeletedUtc)
{
    /// <summary>
    /// The default window after which a tombstone is forgotten.
    /// </summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(30);

    /// <summary>
    /// These strings become the prefix of Key, so Session with Id "42" gives "session:42". Changing
    /// a value changes every Key built from it, and keys made before the change stop matching.
    /// </summary>
    public const string Session = "session";
    public const string Project = "project";
    public const string Agent = "agent";
    public const string Runner = "runner";
    public const string Schedule = "schedule";
    public const string Workflow = "workflow";

    /// <summary>
    /// Composite identifier used everywhere the tombstone needs to be
    /// matched against its target — "session:&lt;guid&gt;",
    /// "agent:&lt;guid&gt;", "runner:&lt;marketplace-id&gt;".
    /// </summary>
    public string Key => $"{Kind}:{Id}";
}
