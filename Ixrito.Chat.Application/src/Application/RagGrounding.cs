using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

/// <summary>
/// The store was populated with a different embedding model than the one the
/// request names: every score against it would be meaningless, not merely weak.
/// Rebuild the store rather than auto-switching.
/// </summary>
public sealed class RagMismatchException(string message) : InvalidOperationException(message);

/// <summary>
/// The RAG decorator, itself a gateway: retrieve, inject the passage
/// as a system message just before the user's latest turn, forward everything else.
///
/// Degradation is explicit about which failures it eats: an unreachable provider or an
/// empty store costs the answer its grounding — the overlay already shows "No passages",
/// and a bot that only speaks when the internet is healthy is worse than one caveating to
/// itself — while a model mismatch (<see cref="RagMismatchException"/>) propagates:
/// "sources are off" is a state the UI must not misreport.
/// </summary>
public static class RagGrounding
{
    public static async Task<IReadOnlyList<RagHit>> SafelyAsync(
        Func<string, CancellationToken, Task<IReadOnlyList<RagHit>>> retrieve, string query, CancellationToken ct)
    {
        // A conversation with no user turn arrives here as "", so retrieval is skipped rather than
        // run on an empty query.
        if (string.IsNullOrWhiteSpace(query))
            return [];
        try
        {
            return await retrieve(query, ct).ConfigureAwait(false);
        }
        catch (RagMismatchException)
        {
            // Rethrown before the catch-all below, which would otherwise swallow it as an ordinary
            // lookup failure.
            throw;
        }
        catch (Exception)
        {
            // Cancellation lands here too and yields no hits; the inner gateway still receives the
            // same token.
            return [];
        }
    }

    public static Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> Wrap(
        Func<string, CancellationToken, Task<IReadOnlyList<RagHit>>> retrieve,
        Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> inner)
        => (request, ct) => Stream(retrieve, inner, request, ct);

    private static async IAsyncEnumerable<ChatDelta> Stream(
        Func<string, CancellationToken, Task<IReadOnlyList<RagHit>>> retrieve,
        Func<ChatRequest, CancellationToken, IAsyncEnumerable<ChatDelta>> inner,
        ChatRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Only the latest user turn is the query; earlier turns never influence retrieval.
        var query = request.Messages.LastOrDefault(m => m.Role == ChatRole.User)?.Text;
        var hits = await SafelyAsync(retrieve, query ?? "", ct).ConfigureAwait(false);
        // With no hits the request passes through unchanged, so an empty store adds no empty
        // guidance block.
        if (hits.Count > 0)
            request = request with
            {
                Messages = [.. InsertContext(request.Messages, BuildContext(hits))],
            };
        await foreach (var delta in inner(request, ct).ConfigureAwait(false))
            yield return delta;
    }

    /// <summary>
    /// Just before the user's latest turn: closest to what it refers to, and a system
    /// message is told apart from a user's words by whoever passes through the gateway.
    /// </summary>
    internal static List<ChatMessage> InsertContext(
        IReadOnlyList<ChatMessage> messages, string context)
    {
        var list = messages.ToList();
        // Insert at that index pushes the user turn one place later, putting the context directly
        // before it; with no user turn it is appended at the end.
        var at = list.FindLastIndex(m => m.Role == ChatRole.User);
        list.Insert(at < 0 ? list.Count : at,
            new ChatMessage(ChatRole.System, context));
        return list;
    }

    /// <summary>
    /// Titles and retrieval provenance only — no ids, scores or similarity values, which
    /// would reach every provider's servers, the user's own included.
    /// </summary>
    internal static string BuildContext(IReadOnlyList<RagHit> hits)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Relevant Ixrito toolkit documentation (cite these by name when they answer the question):");
        foreach (var hit in hits)
        {
            sb.AppendLine($"--- {hit.Title} [{hit.Source}] ---");
            sb.AppendLine(hit.Text);
        }
        // TrimEnd removes the trailing newline from the last passage, so the message ends with its
        // text.
        return sb.ToString().TrimEnd();
    }
}
