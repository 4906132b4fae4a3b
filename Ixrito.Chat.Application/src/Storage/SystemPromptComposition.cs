namespace Ixrito.Chat.Storage;

/// <summary>
/// The one way the layers of an agent's system prompt are assembled and
/// appended — settings first, then memory, then the agent.
/// Pure, so the ordering and its edge cases — a blank layer must not leave a
/// stray separator — are testable without a filesystem.
/// </summary>
public static class SystemPromptComposition
{
    // Settings (Ixrito's voice) → project memory → the agent itself:
    // most general framing first, most specific instructions last, so a
    // person's own rules are the last thing the model reads before working.
    public static string Compose(string? settingsPrompt, string? projectMemory, string? agentInstructions)
        => string.Join("\n\n",
            new[] { settingsPrompt, projectMemory, agentInstructions }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
}
