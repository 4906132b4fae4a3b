namespace Ixrito.Chat.Agents;

/// <summary>The render–diff–fix loop, made a deterministic chat command — the
/// same wiring shape as booking: no model decides WHEN critique happens. Each
/// round is draft (the agent edits the form's files — no robot mouse, just
/// tools) → render (headless screenshot) → critique (vision pass: does this
/// satisfy the goal?) → fix in the next round's context, until the critique
/// signs off or maxRounds. Every step streams as an inline tool card with the
/// artifact (the PNG) where it's deterministic; the loop is bounded so a bad
/// critique can't iterate forever.</summary>
public sealed class IterateLoop(
    Func<string, CancellationToken, Task<string>> draft,
    Func<string, CancellationToken, Task<byte[]?>> render,
    Func<string, byte[], CancellationToken, Task<(bool Pass, string Feedback)>> critique,
    int maxRounds = 3)
{
    /// <summary>form = the active format folder's path; goal = what to accomplish,
    /// in words — the critique's bar.</summary>
    public async IAsyncEnumerable<ChatDelta> RunAsync(string form, string goal,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Empty on round one, so the first draft prompt carries no critique clause.
        var feedback = "";
        for (var round = 1; round <= maxRounds; round++)
        {
            var label = $"iterate {round}/{maxRounds}";
            yield return Tool(label, "drafting — " + goal, ChatToolPhase.Started);
            string? summary = null;
            string? error = null;
            try
            {
                // Any draft exception ends the loop; the catch only records the message because a
                // yield cannot sit inside a catch block.
                summary = await draft(
                    $"Goal for the form at '{SolutionToolset.NormalizeFormPath(form)}' (edit ONLY this file): {goal}." +
                    (feedback.Length == 0 ? "" : " The previous round's critique said: " + feedback + ". Fix exactly that.") +
                    " Make the edits with your tools now, then reply with one sentence describing what you changed.", ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            if (error is not null)
            {
                yield return Tool(label, "draft failed: " + error, ChatToolPhase.Failed);
                yield break;
            }
            yield return Tool(label, summary!.Trim(), ChatToolPhase.Completed);

            // Render and critique are awaited outside any try, so their exceptions propagate to
            // the consumer of the stream.
            var png = await render(form, ct).ConfigureAwait(false);
            if (png is null)
            {
                yield return Tool($"render {round}", "render unavailable — stopping the loop", ChatToolPhase.Failed);
                yield break;
            }
            // Only the render card carries the PNG bytes; the other cards are text only.
            yield return new ChatDelta(null, null, new ChatToolEvent($"render {round}", $"{form} after round {round}", ChatToolPhase.Completed, png));

            var (pass, fb) = await critique(goal, png, ct).ConfigureAwait(false);
            yield return Tool($"critique {round}", fb.Trim(), ChatToolPhase.Completed);
            // A passing critique ends the stream with a "stop" delta; otherwise its feedback seeds
            // the next round's prompt.
            if (pass)
            {
                yield return new ChatDelta($"Goal reached in {round} round(s): {fb.Trim()}", "stop");
                yield break;
            }
            feedback = fb;
        }
        // Reached only when every round failed the critique; with maxRounds of 0 or less, the loop
        // body never runs and the last critique is empty.
        yield return new ChatDelta($"Stopped after {maxRounds} rounds without full convergence. Last critique: {feedback.Trim()} " +
            "— review the final render and iterate again or take over manually.", "stop");
    }

    private static ChatDelta Tool(string name, string detail, ChatToolPhase phase) =>
        new(null, null, new ChatToolEvent(name, detail, phase));
}

/// <summary>The chat surface for the loop: "/iterate &lt;form&gt; &lt;goal&gt;"
/// routes to the deterministic pipeline instead of producing only a paste-and-
/// render outcome. Anything else passes through to the inner (model) handler —
/// same decorator shape as session booking.</summary>
public static class IterateRouting
{
    public const string Prefix = "/iterate ";

    public static Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> Wrap(
        IterateLoop loop,
        Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> inner) =>
        (request, ct) =>
        {
            // Only the latest user message is checked, so an earlier "/iterate" in the history
            // does not reroute later turns.
            var text = request.Messages.LastOrDefault(m => m.Role == ChatRole.User)?.Text ?? "";
            if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return inner(request, ct);
            var rest = text[Prefix.Length..].Trim();
            var split = rest.IndexOf(' ');
            // A form with no goal, or a leading space, yields the usage text; the form name cannot
            // contain spaces because the first space splits it from the goal.
            if (split <= 0) return Usage();
            return loop.RunAsync(rest[..split], rest[(split + 1)..].Trim(), ct);
        };

    private static async IAsyncEnumerable<ChatDelta> Usage()
    {
        // Makes the iterator async so it matches the IAsyncEnumerable signature.
        await Task.CompletedTask;
        yield return new ChatDelta("Usage: `/iterate <form> <goal>` — e.g. `/iterate login give the buttons consistent spacing`", "stop");
    }
}
