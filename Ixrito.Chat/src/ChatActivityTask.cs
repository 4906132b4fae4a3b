namespace Ixrito.Chat;

/// <summary>One background task block.</summary>
public sealed record ChatActivityTask(
    string Name,
    int ToolUses,
    long Tokens,
    bool Done,
    bool Failed = false);
