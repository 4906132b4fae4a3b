namespace Ixrito.Chat.Storage;

/// <summary>Record shape of an agent. Tool grants, skill references and
/// module tools may be absent (null); project references default to empty.</summary>
public sealed record ChatAgentData(
    string Id,
    string Name,
    string Instructions,
    string Model,
    bool SolutionTools,
    bool FolderTools,
    DateTime CreatedUtc,
    DateTime UpdatedUtc)
{
    public IReadOnlyList<string>? ToolGrants { get; init; }
    public IReadOnlyList<string> ProjectIds { get; init; } = [];
    public IReadOnlyList<string>? SkillIds { get; init; }
    /// <summary>Module static tool ids the agent may use — a subset of the
    /// load-module tools' declared permissions.</summary>
    public IReadOnlyList<string>? ModuleTools { get; init; }

    public bool Enabled { get; init; } = true;

    /// <summary>Names the runner that executes this agent's composed turns
    /// (client-rendering: the runner does the rendering and the model loop);
    /// empty = unpinned, any connected runner may take the next turn.</summary>
    public string? RunnerId { get; init; }

    /// <summary>
    /// Starts with empty instructions and model, both tool switches off, and equal created and
    /// updated times; Enabled stays true, project references empty, and the nullable lists and
    /// runner null.
    /// </summary>
    public static ChatAgentData Create(string id, string name, DateTime nowUtc) =>
        new(id, name, "", "", false, false, nowUtc, nowUtc);
}
