using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace Ixrito.Chat.Agents;

/// <summary>
/// Retrieval-augmented grounding for chat: documents retrieved from the knowledge base and
/// injected as context. This is the framework's <see cref="TextSearchProvider"/> rather than
/// a hand-rolled retrieval loop — it owns the message plumbing, with no hosted dependency.
/// Returns null when there is no search delegate.
/// </summary>
public static class ChatRagProvider
{
    public static TextSearchProvider? Create(
        Func<string, CancellationToken, Task<IReadOnlyList<RagHit>>>? retrieve,
        int k = 4)
    {
        // A null provider lets callers skip grounding entirely instead of running an empty search.
        if (retrieve is null) return null;

        // Retrieval goes through RagGrounding.SafelyAsync, so retrieval failures are handled there
        // rather than in the model call.
        async Task<IEnumerable<TextSearchProvider.TextSearchResult>> Search(string query, CancellationToken ct) =>
            (await RagGrounding.SafelyAsync(retrieve, query, ct).ConfigureAwait(false)).Select(Map);

        // The k parameter is not passed on; the number of hits depends on what the retrieve
        // delegate returns.
        return new TextSearchProvider(Search, new TextSearchProviderOptions
        {
            // Retrieval runs before every model call.
            SearchTime = TextSearchProviderOptions.TextSearchBehavior.BeforeAIInvoke,
            RecentMessageMemoryLimit = 4,
        });
    }

    /// <summary>
    /// Title becomes the source name and Source the link, so citations show a readable name.
    /// </summary>
    internal static TextSearchProvider.TextSearchResult Map(RagHit hit) => new()
    {
        Text = hit.Text,
        SourceName = hit.Title,
        SourceLink = hit.Source,
    };
}
