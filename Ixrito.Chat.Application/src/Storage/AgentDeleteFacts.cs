namespace Ixrito.Chat.Storage;

/// <summary>
/// What deleting an agent would affect: a <c>Lead</c> line and the further
/// <c>Lines</c> that detail it.
/// </summary>
public sealed record AgentDeleteFacts(
    string Lead,
    IReadOnlyList<string> Lines);
