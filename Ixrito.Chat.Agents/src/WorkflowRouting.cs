using System.Runtime.CompilerServices;
using Ixrito.Chat.Agents.Abstractions;

namespace Ixrito.Chat.Agents;

/// <summary>
/// Wraps a chat handler and intercepts <c>/workflow &lt;name&gt; &lt;input&gt;</c>, running the named
/// workflow. Anything else passes through to the inner handler.
/// </summary>
public static class WorkflowRouting
{
    /// <summary>
    /// The trailing space is part of the prefix, so a bare "/workflow" with no name goes to the
    /// inner handler.
    /// </summary>
    public const string Prefix = "/workflow ";

    /// <summary>
    /// <paramref name="list"/> returns the saved workflows; <paramref name="run"/> executes one as
    /// a stream of deltas; <paramref name="inner"/> handles every other prompt.
    /// </summary>
    public static Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> Wrap(
        Func<CancellationToken, ValueTask<IReadOnlyList<WorkflowChoice>>> list,
        Func<string, string, CancellationToken, IAsyncEnumerable<ChatDelta>> run,
        Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> inner)
    {
        return (request, ct) =>
        {
            // Only the latest user message is checked; earlier commands in the history are not
            // re-run.
            string last = request.Messages.LastOrDefault(m => m.Role == ChatRole.User)?.Text ?? "";
            return last.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                ? Route(last[Prefix.Length..].Trim(), list, run, ct)
                : inner(request, ct);
        };
    }

    private static async IAsyncEnumerable<ChatDelta> Route(
        string rest,
        Func<CancellationToken, ValueTask<IReadOnlyList<WorkflowChoice>>> list,
        Func<string, string, CancellationToken, IAsyncEnumerable<ChatDelta>> run,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The list is fetched on each command, so newly saved workflows appear without a restart.
        var workflows = await list(ct).ConfigureAwait(false);
        if (workflows.Count == 0)
        {
            yield return new ChatDelta("There are no saved workflows yet. Draw one on the Workflows page "
                + "and save it, then run it with `/workflow <name> <input>`.", "stop");
            yield break;
        }

        // The longest matching name wins, and must be followed by whitespace (or be the whole
        // message), so `lead` never swallows `lead-researcher`.
        WorkflowChoice match = workflows
            .Where(c => c.Name.Length > 0 && Matches(rest, c.Name))
            .OrderByDescending(c => c.Name.Length)
            .FirstOrDefault();

        // WorkflowChoice is a struct, so FirstOrDefault on no match yields default with a null
        // Name; checking the name detects that case.
        if (match.Name is null or "")
        {
            yield return new ChatDelta(
                "No workflow matches that. Try one of: "
                + string.Join(", ", workflows.Select(c => c.Name)) + ". Usage: `/workflow <name> <input>`.", "stop");
            yield break;
        }

        // Matches guarantees rest starts with the name, so slicing at its length is in range; an
        // exact-name message gives an empty input.
        string rawInput = rest[match.Name.Length..].Trim();
        await foreach (var delta in run(match.Id, rawInput, ct).ConfigureAwait(false))
            yield return delta;
    }

    /// <summary>
    /// Checking the character after the name keeps "lead" from matching "leader x", while "lead x"
    /// or just "lead" still match.
    /// </summary>
    private static bool Matches(string text, string name) =>
        text.StartsWith(name, StringComparison.OrdinalIgnoreCase)
        && (text.Length == name.Length || char.IsWhiteSpace(text[name.Length]));

    /// <summary>A slash-command-listable workflow: the id to run and the name to type.</summary>
    public readonly record struct WorkflowChoice(string Id, string Name);
}
