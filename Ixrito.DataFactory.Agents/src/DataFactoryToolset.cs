/*
 * Exposes six agent tools that each wrap one Data Factory Application service call and answer with
 * plain text. The constructor only stores the services. The Tools property builds the descriptor
 * list on first read and caches it in _tools. Each handler awaits its service, formats results one
 * per line joined by '\n', and returns a fixed message when nothing matches. The connectivity test
 * alone makes a second call, to fetch the failure reason.
 */
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Pipelines;

namespace Ixrito.DataFactory.Agents;

/// <summary>
/// What an agent can ask the Data Factory — pipelines, their runs, alerts,
/// linked services — and what it can do about it (acknowledge an alert, start
/// a pipeline run). Only the Application services, never the engine: an
/// agent's tools stay within the contracts the app's own surface uses.
/// </summary>
/// <remarks>
/// <c>acknowledge_alert</c> and <c>trigger_pipeline</c> carry the
/// <c>"rw"</c> scope; <c>trigger_pipeline</c> also asks for confirmation.
/// </remarks>
public sealed class DataFactoryToolset : IAgentToolSource
{
    private readonly PipelineService _pipelines;
    private readonly MonitoringService _monitoring;
    private readonly AlertService _alerts;
    private readonly LinkedServiceService _services;
    private readonly RunLauncher _runs;
    /// <summary>
    /// Null until Tools is first read; after that it holds the list from Build.
    /// </summary>
    private IReadOnlyList<AgentToolDescriptor>? _tools;

    /// <summary>The Application services this exposes as tools.</summary>
    public DataFactoryToolset(PipelineService pipelines, MonitoringService monitoring,
        AlertService alerts, LinkedServiceService services, RunLauncher runs)
    {
        _pipelines = pipelines;
        _monitoring = monitoring;
        _alerts = alerts;
        _services = services;
        _runs = runs;
    }

    /// <inheritdoc/>
    public string ModuleId => "datafactory";

    /// <inheritdoc/>
    public string Scope => "data pipelines, their runs, alerts and linked services";

    /// <inheritdoc/>
    /// <remarks>
    /// Always.
    /// </remarks>
    public bool Available => true;

    /// <inheritdoc/>
    public IReadOnlyList<AgentToolDescriptor> Tools => _tools ??= Build();

    /// <summary>
    /// Arguments are positional: name, description, scope, handler, confirmation prompt (null for
    /// all but trigger_pipeline), and a flag that is true only for the three read-only tools. The
    /// explicit Func casts fix each method group's delegate type, which is what distinguishes
    /// no-argument handlers from ones taking a string id.
    /// </summary>
    private IReadOnlyList<AgentToolDescriptor> Build() =>
    [
        new("list_pipelines", "Lists pipelines: source, sink, trigger, state, last run.", "read-only",
            (Func<CancellationToken, Task<string>>)ListAsync, null, true),
        new("pipeline_runs", "The runs of one pipeline, by pipeline id.", "read-only",
            (Func<string, CancellationToken, Task<string>>)Runs, null, true),
        new("list_alerts", "Data Factory alerts. Optional filter: firing, acknowledged, all. Default firing.",
            "read-only", (Func<string, CancellationToken, Task<string>>)AlertsAsync, null, true),
        new("acknowledge_alert", "Marks one alert as seen, by id. Reversible bookkeeping.", "rw",
            (Func<string, CancellationToken, Task<string>>)AckAsync, null, false),
        new("trigger_pipeline", "Starts a run of one pipeline, by id, and reports the run it started. The run executes in the background; follow it with pipeline_runs.",
            "rw", (Func<string, CancellationToken, Task<string>>)TriggerAsync,
            "Trigger a pipeline run — allow trigger_pipeline?", false),
        new("test_linked_service",
            "Tests one linked service's connectivity, by id: opens a TCP connection to its endpoint and records the result (health, reason, time) on the service.",
            "network", (Func<string, CancellationToken, Task<string>>)TestAsync, null, false),
    ];

    private async Task<string> ListAsync(CancellationToken ct)
    {
        PipelineListResult pipelines = await _pipelines.ListAsync(null, ct).ConfigureAwait(false);
        return pipelines.Rows.Count == 0 ? "No pipelines." : string.Join('\n', pipelines.Rows.Select(Row));
    }

    /// <summary>
    /// The "u" format writes the timestamp as yyyy-MM-dd HH:mm:ssZ. A null LastRunAt yields the
    /// "never run" suffix instead.
    /// </summary>
    internal static string Row(PipelineSummary p) =>
        $"{p.Id}  {p.Source} → {p.Sink}  trigger {p.Trigger}  [{p.State}]"
        + (p.LastRunAt is { } at ? $"  last run {at:u}" : "  never run");

    private async Task<string> Runs(string pipelineId, CancellationToken ct)
    {
        IReadOnlyList<RunSummary> runs = await _monitoring.RunsForAsync(pipelineId, ct).ConfigureAwait(false);
        return runs.Count == 0 ? $"No runs for '{pipelineId}'." : string.Join('\n', runs.Select(Row));
    }

    /// <summary>
    /// Window, duration and error are optional segments joined by " · "; RowsMoved always appears.
    /// Duration is rounded to whole seconds, so 90.6 s prints "91s".
    /// </summary>
    internal static string Row(RunSummary r) =>
        $"{r.Id}  [{r.State}] started {r.Started:u}"
        + (r.Window is { } w ? $" · window {w.Start:u} – {w.End:u}" : "")
        + (r.Duration is { } d ? $" · {d.TotalSeconds:0}s" : "")
        + $" · {r.RowsMoved} rows"
        + (string.IsNullOrEmpty(r.Error) ? "" : " · " + r.Error);

    private async Task<string> AlertsAsync(string? filter = null, CancellationToken ct = default)
    {
        // A null or blank filter means Firing. IsDefined is needed because TryParse also accepts
        // numeric strings such as "99" that name no member. The error text echoes the raw input.
        if (!Enum.TryParse(string.IsNullOrWhiteSpace(filter) ? "Firing" : filter,
                ignoreCase: true, out AlertFilter parsed) || !Enum.IsDefined(parsed))
            return $"Unknown filter '{filter}'. One of: firing, acknowledged, all.";

        IReadOnlyList<Alert> alerts = await _alerts.ListAsync(parsed, ct).ConfigureAwait(false);
        return alerts.Count == 0
            ? "No alerts match."
            : string.Join('\n', alerts.Select(a =>
                $"{a.Id}  [{a.Severity}] {a.Target} — {a.Title}: {a.Why}"
                + (a.Acknowledged ? " · ack" : "")));
    }

    private async Task<string> AckAsync(string id, CancellationToken ct)
    {
        // Always passes true, so this tool never clears an acknowledgement. The reply is returned
        // whenever the call completes without throwing.
        await _alerts.SetAcknowledgedAsync(id, true, ct).ConfigureAwait(false);
        return $"{id} acknowledged.";
    }

    private async Task<string> TriggerAsync(string pipelineId, CancellationToken ct)
    {
        // StartAsync returns once the run exists, so the reported state is its initial one. The
        // final outcome has to be read later through pipeline_runs.
        StartedRun run = await _runs.StartAsync(pipelineId, "Agent", null, ct).ConfigureAwait(false);
        return $"Run {run.Run.Id} started for {run.Run.PipelineId}: {run.Run.State}. It executes in the background; pipeline_runs shows how it ends.";
    }

    private async Task<string> TestAsync(string id, CancellationToken ct)
    {
        ServiceHealth health = await _services.TestAsync(id, ct).ConfigureAwait(false);
        // Only an Unreachable result triggers the detail lookup for the reason the test recorded;
        // every other health value is reported by name alone.
        if (health != ServiceHealth.Unreachable)
            return $"{id}: {health}.";

        LinkedServiceDetail? detail = await _services.DetailAsync(id, ct).ConfigureAwait(false);
        // If the detail is missing or has no reason, the reply falls back to the plain "id:
        // health." form.
        return detail?.UnreachableReason is { } reason
            ? $"{id}: {health} — {reason}"
            : $"{id}: {health}.";
    }
}
