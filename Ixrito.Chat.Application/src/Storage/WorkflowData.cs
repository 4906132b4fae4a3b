/*
 * Immutable workflow record with document text, UTC timestamps and an optional description.
 */
namespace Ixrito.Chat.Storage;

public sealed record WorkflowData(
    string Id,
    string Name,
    string Document,
    DateTime CreatedUtc,
    DateTime UpdatedUtc)
{
    public string Description { get; init; } = "";

    /// <summary>
    /// Both timestamps start equal to nowUtc; Description stays empty.
    /// </summary>
    public static WorkflowData Create(string id, string name, string document, DateTime nowUtc)
        => new(id, name, document, nowUtc, nowUtc);
}
