namespace Ixrito.Chat.Application;

/// <summary>
/// One coding-agent identifier and display name.
/// </summary>
/// <param name="Id">The runtime identifier.</param>
/// <param name="Name">The display name.</param>
/// <param name="ReachNote">A note on how the agent is reached.</param>
/// <param name="Refusal">The reason the agent is refused.</param>
public sealed record RunnerOption(
    string Id,
    string Name,
    string ReachNote,
    string Refusal);
