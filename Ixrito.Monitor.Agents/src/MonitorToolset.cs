/*
 * Exposes fault monitoring to chat agents as five tool descriptors. Each pairs a name, a
 * description, an access label and a delegate with an optional confirmation prompt and a flag that
 * is true for the three read-only tools. Group and occurrence reads and both writes go through
 * FaultService. The counts tool queries IFaultStore directly and takes its time windows from the
 * injected TimeProvider. The descriptor list is built on first access to Tools and then reused.
 */
namespace Ixrito.Monitor.Agents;

using System.ComponentModel;
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Monitor.Application;

/// <summary>
/// The monitor module's MCP tools, as both assistants call them.
///
/// Acknowledge and resolve are the writes; resolve asks for confirmation before it runs.
/// </summary>
public sealed class MonitorToolset(FaultService faults, IFaultStore store, TimeProvider clock) : IAgentToolSource
{
    public string ModuleId => "monitor";

    public string Scope => "application faults, their occurrences and system health";

    public bool Available => true;

    IReadOnlyList<AgentToolDescriptor>? _tools;

    public IReadOnlyList<AgentToolDescriptor> Tools => _tools ??= Build();

    IReadOnlyList<AgentToolDescriptor> Build() =>
    [
        new AgentToolDescriptor("list_faults",
            "Lists open fault groups, worst first as the store orders them. Optional app filter; optional min_level: warning, error, critical.",
            "read-only",
            async ([Description("Optional application name to restrict the list to")] string? app = null,
                   [Description("Optional lowest level: 'warning', 'error' or 'critical'")] string? minLevel = null,
                   CancellationToken ct = default) =>
            {
                FaultLevel? level = null;
                // A blank or missing min_level means no level filter.
                if (!string.IsNullOrWhiteSpace(minLevel))
                {
                    // TryParse also accepts numeric strings, so a number outside the enum's named
                    // values parses but fails IsDefined and gets the same error reply instead of
                    // reaching the query.
                    if (!Enum.TryParse<FaultLevel>(minLevel, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed))
                        return $"Unknown level '{minLevel}'. One of: warning, error, critical.";
                    level = parsed;
                }
                // Resolved groups are left out and at most 100 are requested.
                var groups = await faults.ListAsync(new FaultQuery(App: app, Module: null, MinLevel: level, IncludeResolved: false, Take: 100), ct)
                    .ConfigureAwait(false);
                return groups.Count == 0 ? "No open fault groups match." : string.Join('\n', groups.Select(Row));
            },
            null,
            true),

        new AgentToolDescriptor("fault_occurrences",
            "The individual occurrences inside one fault group, newest first, by fingerprint.",
            "read-only",
            async ([Description("The fault fingerprint")] string fingerprint, CancellationToken ct) =>
            {
                var occurrences = await faults.OccurrencesAsync(fingerprint, ct).ConfigureAwait(false);
                // Each occurrence becomes one line, its time in the universal sortable "u" format.
                return occurrences.Count == 0
                    ? $"No occurrences for '{fingerprint}'."
                    : string.Join('\n', occurrences.Select(f => $"{f.At:u}  {f.Origin.App}/{f.Origin.Module}  {f.Type}: {f.Message}"));
            },
            null,
            true),

        new AgentToolDescriptor("fault_counts",
            "Every figure the Overview states — open groups by level, new and still-arriving, awaiting acknowledgement — counted over ALL open groups, not a page of them.",
            "read-only",
            // New counts the last seven days, arriving the last hour.
            async ct =>
            {
                // Read once so every window shares the same instant: at 12:00 UTC the arriving
                // window starts at 11:00 and the new window at 12:00 seven days earlier.
                var now = clock.GetUtcNow();
                // The date comes from UtcDateTime, so it is the UTC calendar day, not the host's
                // local one.
                var counts = await store.CountsAsync(new FaultCountsQuery(now.AddDays(-7), now.AddHours(-1), DateOnly.FromDateTime(now.UtcDateTime), Days: 7), ct)
                    .ConfigureAwait(false);
                return $"Open: {counts.Open.Critical} critical, {counts.Open.Error} error, {counts.Open.Warning} warning · "
                    + $"{counts.NewSince} new this week · {counts.ArrivingSince} arriving in the last hour · {counts.AwaitingAcknowledgement} awaiting acknowledgement";
            },
            null,
            true),

        new AgentToolDescriptor("acknowledge_fault",
            "Marks a fault group as seen, by fingerprint. Reversible bookkeeping; it does not stop the fault recurring.",
            "rw",
            async ([Description("The fault fingerprint")] string fingerprint, CancellationToken ct) =>
            {
                // Unlike resolve_fault, this write passes null where a confirmation prompt goes.
                await faults.AcknowledgeAsync(fingerprint, ct).ConfigureAwait(false);
                return $"{fingerprint} acknowledged.";
            },
            null,
            false),

        new AgentToolDescriptor("resolve_fault",
            "Marks a fault group resolved — a claim the cause is gone. A later occurrence reopens it.",
            "rw",
            async ([Description("The fault fingerprint")] string fingerprint, CancellationToken ct) =>
            {
                // Paired with the confirmation prompt below, the only non-null one in the list.
                await faults.ResolveAsync(fingerprint, ct).ConfigureAwait(false);
                return $"{fingerprint} resolved. A new occurrence will reopen it.";
            },
            "Mark this fault group resolved — allow resolve_fault?",
            false),
    ];

    /// <summary>
    /// One line per group gives the fingerprint, level, origin, type and message, then the count
    /// and last-seen time. " · ack" and " · resolved" are appended only when those flags are set.
    /// </summary>
    internal static string Row(FaultGroup g) =>
        $"{g.Fingerprint}  [{g.Level}] {g.Origin.App}/{g.Origin.Module}  {g.Type}: {g.Message}  "
        + $"×{g.Count} last {g.LastSeen:u}{(g.Acknowledged ? " · ack" : "")}{(g.Resolved ? " · resolved" : "")}";
}
