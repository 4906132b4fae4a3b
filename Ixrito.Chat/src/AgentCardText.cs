namespace Ixrito.Chat;

/// <summary>The words on an agent's card: the summary line, the meta line and the scope chip.</summary>
public static class AgentCardText
{
    /// <summary>The longest summary line before it is cut with an ellipsis.</summary>
    public const int SummaryLength = 90;

    /// <summary>The first non-blank line of the instructions, cut to <see cref="SummaryLength"/>;
    /// empty instructions give an empty summary (the card then shows none).</summary>
    public static string Summary(string? instructions)
    {
        var line = (instructions ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        return line.Length <= SummaryLength ? line : line[..(SummaryLength - 1)].TrimEnd() + "…";
    }

    /// <summary>The meta line: the model (or "default model"), the grants it holds out of those
    /// the modules contribute, and the tool families it may use.</summary>
    public static string Meta(string? model, IReadOnlyList<string>? toolGrants, bool solutionTools, bool folderTools,
        IReadOnlyList<ChatToolGrant> contributed)
    {
        var parts = new List<string> { string.IsNullOrWhiteSpace(model) ? "default model" : model };
        // No saved grant list means the module defaults apply.
        if (contributed.Count > 0)
            parts.Add(toolGrants is null
                ? "default tools"
                : $"{toolGrants.Count(g => contributed.Any(c => c.Name == g))} of {contributed.Count} tools");
        if (solutionTools) parts.Add("solution");
        if (folderTools) parts.Add("folders");
        return string.Join(" · ", parts);
    }

    /// <summary>The scope chip: no project is global, else the count of projects.</summary>
    public static string Scope(int projectCount) => projectCount switch
    {
        <= 0 => "global",
        1 => "1 project",
        _ => $"{projectCount} projects",
    };
}
