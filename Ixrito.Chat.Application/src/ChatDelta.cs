namespace Ixrito.Chat;

/// <summary>
/// One unit streaming back from the model: a chunk of assistant text, a tool
/// activity update, or a tool-call approval request awaiting the user's
/// Yes / No decision.
/// </summary>
public readonly record struct ChatDelta(
    string? TextDelta = null,
    string? FinishReason = null,
    ChatToolEvent? Tool = null,
    ChatApproval? Approval = null);
