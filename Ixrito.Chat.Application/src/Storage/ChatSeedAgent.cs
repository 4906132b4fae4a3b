namespace Ixrito.Chat.Storage;

/// <summary>
/// An agent a deployment ships with, written into an empty agent library at first boot: its id,
/// name, instructions and the modules whose tools it may use.
/// </summary>
public sealed record ChatSeedAgent(string Id, string Name, string Instructions, IReadOnlyList<string> ModuleTools)
{
    /// <summary>
    /// The fixed time every seeded agent is stamped with, older than any edit a user can make, so
    /// a user's change to a seeded agent always wins a sync.
    /// </summary>
    public static readonly DateTime Stamp = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
}
