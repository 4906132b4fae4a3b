using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Composition;

/// <summary>
/// Turns a stored run into the strip row the client draws. Two callers, one mapping, so
/// Runs and Home cannot drift apart.
/// </summary>
public static class RunRows
{
    /// <summary>
    /// Resolves a run's owner and agent against the same lookup sets Runs keeps, so the
    /// two pages agree on what a run is called. Missing names degrade quietly — a deleted
    /// agent is a normal state to be in (<see cref="AgentService"/>), not a stale id.
    /// </summary>
    public static ChatRunRow Map(AgentRunData run, RunLookups lookups, DateTime now)
    {
        // A session run reads "<project> · from a chat", falling back to "Chat"; a scheduled run
        // reads "<schedule> · no session"; a run with neither gets an empty origin.
        var origin = run.SessionId is not null
            ? (lookups.Projects.FirstOrDefault(p => p.Id == run.ProjectId)?.Name ?? "Chat")
              + " · from a chat"
            : (run.ScheduleId is { Length: > 0 } id
                ? (lookups.Schedules.FirstOrDefault(sc => sc.Id == id)?.Name ?? "Schedule")
                  + " · no session"
                : "");

        // A non-empty workflow id wins over the agent id for the title, so a workflow run is never
        // named after its agent.
        return new ChatRunRow(
            run.Id,
            run.WorkflowId is { Length: > 0 } wf
                ? lookups.Workflows.FirstOrDefault(w => w.Id == wf)?.Name ?? "(deleted workflow)"
                : lookups.Agents.FirstOrDefault(a => a.Id == run.AgentId)?.Name ?? "(deleted agent)",
            run.Verb,
            run.Status switch
            {
                AgentRunStatus.Running => ChatRunOutcome.Running,
                AgentRunStatus.Failed => ChatRunOutcome.Failed,
                AgentRunStatus.Stopped => ChatRunOutcome.Stopped,
                _ => ChatRunOutcome.Succeeded,
            })
        {
            // A workflow's activity is its steps, which is what "working on it" has to be
            // able to say — projecting the engine's trace to one line is what lost it before.
            Tasks = run.Tasks.Select(t => new ChatActivityTask(t.Name, t.ToolUses, t.Tokens, t.Done, false)).ToList(),
            ToolUses = run.ToolUses,
            Tokens = run.Tokens,
            Elapsed = run.Duration(now),
            LiveLine = run.Activity ?? "",
            LivePaths = run.RecentPaths,
            Finished = run.EndedUtc?.ToLocalTime().ToString("MMM d HH:mm") ?? "",
            Origin = origin,
            OriginIsSession = run.SessionId is not null,
            Runner = lookups.Runners.FirstOrDefault(r => r.Id == run.RunnerId)?.DisplayName ?? "",
            Retryable = ScheduleService.IsSkip(run),
        };
    }
}
