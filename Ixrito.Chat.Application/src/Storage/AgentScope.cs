#pragma warning disable CS1591

namespace Ixrito.Chat.Storage;

/// <summary>Which agents a project is offered and where each may act.</summary>
public static class AgentScope
{
    /// <summary>
    /// An agent with a null or empty ProjectIds list is visible in every project. A scoped agent is
    /// visible only when projectId is non-null and listed. The &amp;&amp; binds tighter than ||, so
    /// the null check only guards the Contains call.
    /// </summary>
    public static bool VisibleIn(ChatAgentData agent, string projectId) =>
        agent.ProjectIds is not { Count: > 0 } || projectId is not null &&
        agent.ProjectIds.Contains(projectId);

    public static IReadOnlyList<ChatAgentData> OfferedIn(
        IEnumerable<ChatAgentData> agents, string projectId) =>
        agents.Where(a => a.Enabled && VisibleIn(a, projectId)).ToArray();

    /// <summary>Whether the resolver may pick the agent for a project — enabled is the gate.</summary>
    public static bool MayAutoSelect(ChatAgentData agent) => agent.Enabled;

    public static bool MayHold(ChatAgentData agent, string toolName) =>
        MayHold(agent, toolName, []);

    /// <summary>
    /// Any scoped agent may hold any tool. An unscoped agent may hold only tools that
    /// ChatToolPolicy.IsReadOnly accepts, with contributed grants taken into account.
    /// </summary>
    public static bool MayHold(ChatAgentData agent, string toolName,
        IReadOnlyList<ChatToolGrant> contributed) =>
        agent.ProjectIds is { Count: > 0 } || ChatToolPolicy.IsReadOnly(toolName, contributed);

    public static IReadOnlyList<string> Permitted(
        ChatAgentData agent, IEnumerable<string> requested) =>
        requested.Where(name => MayHold(agent, name)).ToArray();

    public static IReadOnlyList<string> Permitted(
        ChatAgentData agent, IEnumerable<string> requested,
        IReadOnlyList<ChatToolGrant> contributed) =>
        requested.Where(name => MayHold(agent, name, contributed)).ToArray();

    /// <summary>
    /// Like <c>Permitted</c>, but a name not in the offered universe (catalog plus
    /// contributed) is kept as-is rather than dropped, so a selection of tools that are
    /// not currently offered survives. Offered names are still filtered through
    /// <c>MayHold</c>.
    /// </summary>
    public static IReadOnlyList<string> PermittedKeepingUnoffered(
        ChatAgentData agent, IEnumerable<string> requested,
        IReadOnlyList<ChatToolGrant> contributed)
    {
        var offered = ChatToolPolicy.Catalog.Concat(contributed)
            .Select(g => g.Name).ToHashSet();
        // Names outside the catalog and contributed set bypass MayHold entirely.
        return requested.Where(name =>
            !offered.Contains(name) || MayHold(agent, name, contributed)).ToArray();
    }

    /// <summary>
    /// The agent's must-mount set: its effective grants (explicit, else the project's
    /// defaults) filtered through the scope (<see cref="MayHold"/>).
    /// </summary>
    public static IReadOnlyList<string> MountedGrants(
        ChatAgentData agent, IReadOnlyList<string> enabledDefaults) =>
        MountedGrants(agent, enabledDefaults, []);

    public static IReadOnlyList<string> MountedGrants(
        ChatAgentData agent, IReadOnlyList<string> enabledDefaults,
        IReadOnlyList<ChatToolGrant> contributed)
    {
        var effective = ChatToolPolicy.Effective(enabledDefaults, agent?.ToolGrants,
            contributed);
        // A null agent gets the effective set without any scope filter.
        return agent is null
            ? effective
            : effective.Where(name => MayHold(agent, name, contributed)).ToArray();
    }

    /// <summary>
    /// Grants the agent would lose by unticking a project in their scope — the picker's
    /// out-of-scope warning.
    /// </summary>
    public static IReadOnlyList<string> GrantsLostByUnticking(ChatAgentData agent,
        string projectId, IReadOnlyList<string> defaultGrants) =>
        GrantsLostByUnticking(agent, projectId, defaultGrants, []);

    public static IReadOnlyList<string> GrantsLostByUnticking(ChatAgentData agent,
        string projectId, IReadOnlyList<string> defaultGrants,
        IReadOnlyList<ChatToolGrant> contributed)
    {
        var today = agent.ToolGrants ?? (IReadOnlyList<string>)defaultGrants;
        // Passing the agent's own UpdatedUtc keeps this a dry run, so no timestamp changes.
        var kept = WithProject(agent, projectId, ticked: false, nowUtc: agent.UpdatedUtc,
            defaultGrants, contributed).ToolGrants ?? defaultGrants;
        // For example, if today's grants are [a, b, c] and kept is [a, c], the result is [b].
        return today.Where(g => !kept.Contains(g)).ToArray();
    }

    /// <summary>
    /// Ticks/unticks a project in an agent and re-derives the explicit grants against the
    /// new scope. Grants that are neither a catalog grant nor contributed
    /// survive.
    /// </summary>
    public static ChatAgentData WithProject(
        ChatAgentData agent, string projectId, bool ticked,
        DateTime nowUtc, IReadOnlyList<string> defaultGrants) =>
        WithProject(agent, projectId, ticked, nowUtc, defaultGrants, []);

    public static ChatAgentData WithProject(
        ChatAgentData agent, string projectId, bool ticked,
        DateTime nowUtc, IReadOnlyList<string> defaultGrants,
        IReadOnlyList<ChatToolGrant> contributed)
    {
        var projectIds = agent.ProjectIds ?? [];
        var updated = agent with
        {
            ProjectIds = ticked
                ? [.. projectIds.Where(p => p != projectId), projectId]
                : [.. projectIds.Where(p => p != projectId)],
            UpdatedUtc = nowUtc
        };
        // Grants are re-derived against the new scope. A null ToolGrants is replaced by an
        // explicit copy of defaultGrants, so the agent no longer follows later default changes.
        // Unticking the last project makes the agent unscoped, which drops offered grants that are
        // not read-only.
        return updated with
        {
            ToolGrants = PermittedKeepingUnoffered(updated,
                updated.ToolGrants ?? defaultGrants, contributed)
        };
    }
}
