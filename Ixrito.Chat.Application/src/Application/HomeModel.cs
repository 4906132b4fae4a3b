using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>A project card shown on settings Home: breadcrumb + path.</summary>
public sealed record HomeProjectItem(string Id, string Name, string Detail);

/// <summary>An agent as shown on Home — a bare name, nothing else.</summary>
public sealed record HomeAgentItem(string Id, string Name);

/// <summary>Data for the three settings Home columns.</summary>
public sealed record HomeColumns(
    IReadOnlyList<HomeSessionItem> PickUp,
    IReadOnlyList<HomeProjectItem> Projects,
    IReadOnlyList<HomeAgentItem> Agents)
{
    /// <summary>The display name for an agent on a card; "No agent" when unset or unknown.</summary>
    public string AgentLabel(string agentId) =>
        Agents.FirstOrDefault(a => a.Id == agentId)?.Name ?? "No agent";
}

/// <summary>Shared resolution data for building agent-run detail view models.</summary>
public sealed record RunLookups(
    IReadOnlyList<ChatAgentData> Agents,
    IReadOnlyList<ChatProjectData> Projects,
    IReadOnlyList<ChatScheduleData> Schedules,
    IReadOnlyList<RunnerData> Runners,
    IReadOnlyList<WorkflowData> Workflows)
{
    /// <summary>Load all five resolution lists once.</summary>
    public static async Task<RunLookups> LoadAsync(IChatStore store, CancellationToken ct) => new(
        await store.ListAgentsAsync(ct),
        await store.ListProjectsAsync(ct),
        await store.ListSchedulesAsync(ct),
        await store.ListRunnersAsync(ct),
        await store.ListWorkflowsAsync(ct));
}

/// <summary>Agent runs that happened while away: the runs, a summary line and their resolution data.</summary>
public sealed record HomeAway(IReadOnlyList<AgentRunData> Runs, string Line, RunLookups Lookups);
