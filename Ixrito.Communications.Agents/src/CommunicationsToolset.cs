/*
 * Exposes three agent tools over the message store, the overview service and the dispatcher, each
 * returning plain text for the agent to read. The two read tools parse a string argument into an
 * enum and answer with a usage message on bad input instead of throwing. The send tool hands one
 * message to the dispatcher under a fixed sender module and reports what the dispatcher decided.
 * Row formats a single message and is shared by the list tool and the overview rendering.
 */
namespace Ixrito.Communications.Agents;

using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Communications.Application.Dashboard;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;

/// <summary>The Communications module's local-agent toolset: the message log and outbound mail.</summary>
/// <remarks>Dispatch goes through <see cref="IMessageDispatcher"/>, so the agent cannot bypass
/// queue, quiet hours or suppression.</remarks>
public sealed class CommunicationsToolset(IMessageStore messages, OverviewService overview,
    IMessageDispatcher dispatcher) : IAgentToolSource
{
    /// <summary>The module name the agent sends under.</summary>
    public const string SenderModule = "Agent";
    /// <summary>
    /// Null until Tools is first read; after that it holds the list Build returned, so descriptors
    /// and their delegates are created once per instance.
    /// </summary>
    private IReadOnlyList<AgentToolDescriptor>? _tools;

    /// <inheritdoc/>
    public string ModuleId => "communications";

    /// <inheritdoc/>
    public string Scope => "the message log, outbound mail and delivery status";

    /// <inheritdoc/>
    public bool Available => true;

    /// <inheritdoc/>
    public IReadOnlyList<AgentToolDescriptor> Tools => _tools ??= Build();

    private IReadOnlyList<AgentToolDescriptor> Build()
    {
        // Only send_message passes a question string where the two read tools pass null, and its
        // last flag is false where theirs is true.
        return
        [
            new AgentToolDescriptor(
                "list_messages",
                "The message log. Optional state: queued, delivered, bounced, failed. Optional module and search filters.",
                "read-only",
                async (string? state = null, string? module = null, string? search = null, CancellationToken ct = default) =>
                    await ListMessages(state, module, search, ct).ConfigureAwait(false),
                null,
                true),
            new AgentToolDescriptor(
                "comms_overview",
                "The Communications overview for a period (day, week, month): counters, latest messages, and anything needing attention.",
                "read-only",
                async (string period, CancellationToken ct) =>
                    await ReadOverview(period, ct).ConfigureAwait(false),
                null,
                true),
            new AgentToolDescriptor(
                "send_message",
                "Sends one message through the Communications pipeline — queued under its policy, quiet hours and suppression applied. The outcome states what the pipeline decided.",
                "network",
                async (string to, string subject, string body, CancellationToken ct) =>
                    await Send(to, subject, body, ct).ConfigureAwait(false),
                "Send a message to a real recipient — allow send_message?",
                false),
        ];
    }

    /// <summary>One line per message.</summary>
    ///
    /// <param name="m">The message.</param>
    ///
    /// <returns>The line.</returns>
    internal static string Row(Message m)
    {
        // The "u" format prints the timestamp as yyyy-MM-dd HH:mm:ssZ, and fields are separated by
        // two spaces so columns stay readable in plain text.
        var line = $"{m.AcceptedAt:u}  [{m.State}] {m.Module} → {m.To}  {m.Subject}";
        // A null or empty last response leaves the line as is; any other text is appended in
        // parentheses.
        return m.LastResponse is { Length: > 0 } response ? line + "  (" + response + ")" : line;
    }

    /// <summary>The overview as plain text.</summary>
    ///
    /// <param name="o">The overview.</param>
    ///
    /// <returns>The text block.</returns>
    internal static string Render(Overview o)
    {
        // Order is fixed: counters, a relay-refused line only when that value is non-null,
        // attention items, then at most ten latest messages; if all of these are empty the result
        // is the single line "Nothing yet.".
        var lines = o.Counters.Select(c => c.Label + ": " + c.Value)
            .Concat(o.RelayRefused is { } refused ? new[] { "RELAY REFUSED: " + refused } : Array.Empty<string>())
            .Concat(o.Attention.Select(a => "Attention: " + a.Title + " — " + a.Detail))
            .Concat(o.Latest.Take(10).Select(Row))
            .DefaultIfEmpty("Nothing yet.");
        return string.Join('\n', lines);
    }

    private async Task<string> ListMessages(string? state, string? module, string? search, CancellationToken ct)
    {
        MessageState? filter = null;
        if (!string.IsNullOrWhiteSpace(state))
        {
            // TryParse also accepts numeric text such as "42", so IsDefined rejects numbers that
            // match no declared state; names match regardless of case.
            if (!Enum.TryParse<MessageState>(state, ignoreCase: true, out var parsed) || !Enum.IsDefined(parsed))
            {
                return "Unknown state '" + state + "'. One of: queued, delivered, bounced, failed.";
            }

            filter = parsed;
        }

        // Results are capped at 100 rows; module and search go to the query unchanged and may be
        // null.
        var rows = await messages.ListAsync(new MessageQuery(filter, module, search, 100), ct).ConfigureAwait(false);
        return rows.Count == 0 ? "No messages match." : string.Join('\n', rows.Select(Row));
    }

    private async Task<string> ReadOverview(string period, CancellationToken ct)
    {
        // A blank or whitespace period falls back to Week; any other text must name a defined
        // Period, ignoring case.
        if (!Enum.TryParse<Period>(string.IsNullOrWhiteSpace(period) ? "Week" : period, ignoreCase: true, out var parsed) ||
            !Enum.IsDefined(parsed))
        {
            return "Unknown period '" + period + "'. One of: day, week, month.";
        }

        return Render(await overview.LoadAsync(parsed, ct).ConfigureAwait(false));
    }

    private async Task<string> Send(string to, string subject, string body, CancellationToken ct)
    {
        // The recipient is built from the address alone, with no display name.
        var outgoing = new OutgoingMessage(SenderModule, new Recipient(to, null), subject, body, null, null);
        var accepted = await dispatcher.DispatchAsync(outgoing, ct).ConfigureAwait(false);
        // The reply states the dispatcher's returned state, which need not be delivered, since
        // queueing, quiet hours or suppression may apply.
        return $"Accepted as {accepted.Id} — {accepted.State}.";
    }
}
