namespace Ixrito.Chat;

/// <summary>
/// One catalogued agent runner: its identifier, display name, reach note, and the
/// refusal it returns when no live binding is wired.
/// </summary>
/// <param name="Id">The stable identifier.</param>
/// <param name="Name">The display name.</param>
/// <param name="ReachNote">The reach note — what the runner can, and cannot, reach.</param>
/// <param name="Refusal">The refusal returned when no binding is wired.</param>
public sealed record ChatAgentRunnerOption(
    string Id,
    string Name,
    string ReachNote,
    string Refusal);
