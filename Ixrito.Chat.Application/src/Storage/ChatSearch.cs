using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Storage;

/// <summary>
/// Naive in-memory search over chat sessions. Matches if the query appears
/// (case-insensitive) in the session title or any message body. Empty
/// queries return every session in natural order.
/// </summary>
public static class ChatSearch
{
    /// <summary>Search sessions in <paramref name="store"/> for a substring match in title or message text.</summary>
    public static async Task<IReadOnlyList<ChatSessionHeader>> SearchSessionsAsync(
        IChatStore store,
        string query,
        CancellationToken ct)
    {
        // Surrounding whitespace is ignored, so a query of only spaces counts as blank and lists
        // every session.
        query = query.Trim();
        if (query.Length == 0)
        {
            return await store.ListSessionsAsync(ct).ConfigureAwait(false);
        }

        List<ChatSessionHeader> hits = new();
        IReadOnlyList<ChatSessionHeader> headers = await store.ListSessionsAsync(ct).ConfigureAwait(false);
        foreach (ChatSessionHeader header in headers)
        {
            // A title hit skips loading the session, saving a store read per matching title.
            if (header.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                hits.Add(header);
                continue;
            }

            // A null load result is treated as no match rather than an error.
            ChatSessionData? data = await store.LoadSessionAsync(header.Id, ct).ConfigureAwait(false);
            // Sessions are checked one at a time, so results keep the store's listing order.
            if (data is not null && data.Messages.Any(m => m.Text.Contains(query, StringComparison.OrdinalIgnoreCase)))
            {
                hits.Add(header);
            }
        }

        return hits;
    }
}
