namespace Ixrito.Chat.Application;

using Ixrito.Chat.Storage;

/// <summary>The outcome of checking an <see cref="AgentDraft"/> and building its entity.</summary>
/// <remarks>
/// Exactly one of <see cref="Error"/> and <see cref="Agent"/> is non-null.
/// </remarks>
public sealed record AgentPrepareResult
{
    /// <summary>
    /// Gets the reason the draft was rejected, or <c>null</c> when it is valid; exactly one
    /// of <c>Error</c> and <c>Agent</c> is non-null.
    /// </summary>
    public string? Error { get; private init; }

    /// <summary>
    /// Gets the entity built from a valid draft, or <c>null</c> when the draft was invalid.
    /// </summary>
    public ChatAgentData? Agent { get; private init; }

    /// <summary>The preparation of a rejected draft, carrying the reason.</summary>
    /// <param name="message">The reason the draft was rejected.</param>
    /// <returns>A preparation holding the reason.</returns>
    public static AgentPrepareResult Invalid(string message) => new() { Error = message };

    /// <summary>The preparation of a valid draft, carrying its entity.</summary>
    /// <param name="agent">The agent entity built from the draft.</param>
    /// <returns>A preparation holding the entity.</returns>
    public static AgentPrepareResult Ready(ChatAgentData agent) => new() { Agent = agent };
}
