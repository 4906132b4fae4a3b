using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Chat;

/// <summary>The outcome of one run in the Activity window's runs table.</summary>
public sealed record ChatRunRow(
    string Id,
    string AgentName,
    string Verb,
    ChatRunOutcome Outcome)
{
    /// <summary>
    /// Empty by default, so a run without an origin never passes a project filter.
    /// </summary>
    public string Origin { get; init; } = "";
    public bool OriginIsSession { get; init; }
    public string Runner { get; init; } = "";
    /// <summary>
    /// Defaults to empty rather than null, so readers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<ChatActivityTask> Tasks { get; init; } = Array.Empty<ChatActivityTask>();
    public int ToolUses { get; init; }
    public long Tokens { get; init; }
    public TimeSpan Elapsed { get; init; }
    public string LiveLine { get; init; } = "";
    public IReadOnlyList<string> LivePaths { get; init; } = Array.Empty<string>();
    public string Finished { get; init; } = "";
    public bool Retryable { get; init; }
}

/// <summary>One runner of the account, as the Activity window draws it.</summary>
public sealed record ChatRunnerHealthRow(string DisplayName, string State, bool Up);

/// <summary>The dimensions the Activity window's runs table can be filtered by — an absent
/// one matches every run, so <see cref="None"/> shows them all.</summary>
public sealed record ChatRunFilter(string? Agent = null, string? Project = null, string? Runner = null)
{
    /// <summary>The unselected filter.</summary>
    public static readonly ChatRunFilter None = new(null, null, null);

    /// <summary>True when no dimension is selected.</summary>
    public bool IsEmpty => Agent is null && Project is null && Runner is null;

    /// <summary>The rows that pass the filter, in their order.</summary>
    public IReadOnlyList<ChatRunRow> Apply(IReadOnlyList<ChatRunRow> runs)
    {
        var result = new List<ChatRunRow>();
        // A project matches only as the leading word of Origin, compared ordinally. Project "Web"
        // passes origin "Web main" but not "Webapp main" or "web main". An absent dimension lets
        // every row through.
        result.AddRange(runs.Where(r =>
            (Agent is null || r.AgentName == Agent) &&
            (Runner is null || r.Runner == Runner) &&
            (Project is null || r.Origin.StartsWith(Project + " ", StringComparison.Ordinal))));
        // The result is a fresh list, so it does not follow later changes to the input.
        return result.AsReadOnly();
    }

    /// <summary>A caption naming one dimension and its selection.</summary>
    public static string Caption(string dimension, string? value) => $"{dimension}  {value ?? "Any"}";
}
