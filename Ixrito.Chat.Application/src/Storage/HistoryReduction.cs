using System.Runtime.CompilerServices;

namespace Ixrito.Chat.Storage;

/// <summary>Streaming chat middleware that keeps each model call inside the context window by replacing a middle span
/// with a running summary once the transcript exceeds a budget. Old turns get one summarization call each time the
/// tail outgrows the recent window; the summarization prompt covers only the newly uncovered messages plus the
/// previous summary.</summary>
public sealed class HistoryReduction
{
    /// <summary>Recent messages always passed verbatim; everything before them is summarized under pressure.</summary>
    public const int KeepRecentMessages = 8;

    private readonly Func<string, CancellationToken, Task<string>> _summarize;
    private readonly int _budgetChars;
    private string? _summary;
    private int _coveredCount;
    private string? _coveredFingerprint;

    /// <param name="summarize">user-prompt → summary over a plain (non-agentic) client.</param>
    /// <param name="budgetChars">Trigger threshold; requests whose total text is at most this pass through unchanged.</param>
    public HistoryReduction(Func<string, CancellationToken, Task<string>> summarize, int budgetChars = 60_000)
    {
        _summarize = summarize;
        // The budget is clamped to at least 4,000 characters, so a tiny or negative value cannot
        // force summarization on every turn.
        _budgetChars = Math.Max(4_000, budgetChars);
    }

    /// <summary>Wraps a streaming client function so over-budget requests are reduced before the inner call.</summary>
    public Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> Wrap(
        Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> inner) =>
        (request, ct) => Stream(inner, request, ct);

    private async IAsyncEnumerable<ChatDelta> Stream(
        Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> inner,
        ChatRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Stays as the original request when reduction throws.
        var effective = request;
        try
        {
            // Summarization failure must not fail the turn: the inner client still gets the untrimmed prompt.
            effective = await ReduceAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }

        await foreach (var delta in inner(effective, ct).ConfigureAwait(false))
        {
            yield return delta;
        }
    }

    internal async Task<ChatRequest> ReduceAsync(ChatRequest request, CancellationToken ct)
    {
        // The length is counted in characters of message text only, not tokens.
        if (TotalChars(request.Messages) <= _budgetChars)
        {
            return request;
        }

        var messages = request.Messages;
        var systemCount = 0;
        while (systemCount < messages.Count && messages[systemCount].Role == ChatRole.System)
        {
            systemCount++;
        }

        // The tail never starts inside the leading system block. With 1 system message and 6
        // messages in all, this is 1, so nothing is summarized.
        var tailStart = Math.Max(systemCount, messages.Count - KeepRecentMessages);
        // Nothing lies between the system block and the recent window, so the request is returned
        // over budget but unchanged.
        if (tailStart <= systemCount)
        {
            return request;
        }

        var fingerprint = Fingerprint(messages, systemCount);
        // Start over when the transcript no longer begins with the summarized message, or when it
        // shrank so the covered span would reach into the recent tail. Otherwise a summary of
        // another conversation could be reused.
        if (_summary is null || _coveredFingerprint != fingerprint || _coveredCount > tailStart)
        {
            _summary = null;
            _coveredCount = systemCount;
        }

        // Equal counts mean the cached summary already covers everything before the tail, so no
        // model call is made. Example: 20 messages and 1 system message give a tail start of 12; a
        // later 22-message request summarizes only messages 12 and 13.
        if (_coveredCount < tailStart)
        {
            var excerpt = messages
                .Skip(_coveredCount)
                .Take(tailStart - _coveredCount)
                .Select(m => $"{m.Role}: {m.Text}");
            var prompt = "Summarize this conversation excerpt in under 300 words. Preserve every fact, decision, name, " +
                         "file, and number that later turns might rely on. Output only the summary.\n\n" +
                         (_summary is null ? "" : $"Summary of everything before this excerpt:\n{_summary}\n\nExcerpt:\n") +
                         string.Join("\n", excerpt);
            var summary = await _summarize(prompt, ct).ConfigureAwait(false);

            // These three fields are set only after the call returns. A throw leaves the previous
            // summary and coverage intact for the next request.
            _summary = summary; // commit only after a successful call
            _coveredCount = tailStart;
            _coveredFingerprint = fingerprint;
        }

        var reduced = new List<ChatMessage>();
        reduced.AddRange(messages.Take(systemCount));
        // The summary goes after the original system messages and before the tail.
        reduced.Add(new ChatMessage(ChatRole.System, $"Earlier conversation summary: {_summary}", null));
        reduced.AddRange(messages.Skip(tailStart));
        return request with { Messages = reduced };
    }

    internal static int TotalChars(IReadOnlyList<ChatMessage> messages) => messages.Sum(m => m.Text.Length);

    // The cached summary is reused for a new transcript only while its first non-system message is unchanged.
    private static string Fingerprint(IReadOnlyList<ChatMessage> messages, int systemCount) =>
        systemCount < messages.Count ? $"{messages[systemCount].Role}:{messages[systemCount].Text}" : "";

    internal string? SummaryForTest => _summary;
    internal int CoveredCountForTest => _coveredCount;
}
