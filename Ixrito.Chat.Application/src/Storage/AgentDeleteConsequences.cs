namespace Ixrito.Chat.Storage;

/// <summary>
/// Why an agent's Delete says what it says, computed at the Manage-agents
/// sheet's judgement point from what the Machine already holds — the same
/// snapshot-at-judgement-point rule as every consequence preview. A reference here is, at
/// most, what this Machine KNOWS at that moment: a chat or project last touched on another
/// Machine is invisible until syncs, so "chats recorded elsewhere" is the whole honest
/// answer about that, never a guess.
/// </summary>
public static class AgentDeleteConsequences
{
    public static AgentDeleteFacts For(
        ChatAgentData agent,
        IEnumerable<ChatSessionHeader> sessions,
        IEnumerable<ChatProjectData> projects)
    {
        // Counts only sessions on this machine that record the agent's id, which is why the
        // wording says "at least".
        int chats = sessions.Count(s => s.AgentIds.Contains(agent.Id));
        // Collects project names, not ids, because they go straight into the message.
        List<string> defaultProjects = [.. projects.Where(p => p.DefaultAgentId == agent.Id).Select(p => p.Name)];

        List<string> lines = [];
        lines.Add(chats > 0
            ? $"At least {chats} {(chats == 1 ? "chat" : "chats")} used it. Their transcripts are " +
              "untouched — the agent is marked deleted and they fall back to the plain model on the next turn."
            : "No chats are recorded as having used it — chats from before agents were recorded do not " +
              "count here, so this may be incomplete.");
        if (defaultProjects.Count > 0)
            lines.Add($"It is the default agent in {Join(defaultProjects)}. {(defaultProjects.Count == 1 ? "That project's" : "Those projects'")} " +
                      "new chats start with no agent until you set another.");
        // This line is always added, whatever the counts above.
        lines.Add("Its instructions and grants are not recoverable.");

        return new(
            "The agent record is deleted on this machine and a tombstone syncs, so it goes on the Spark too.",
            lines);
    }

    /// <summary>
    /// Three names give "A, B and C" and one gives it alone; an empty list would throw, but callers
    /// only call this when there is at least one name.
    /// </summary>
    private static string Join(IReadOnlyList<string> names)
        => names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
}
