/*
 * Declares a remote backend contract: reading and saving its connection string, opening a chat
 * store, and query retrieval of RagHit results.
 */
using Ixrito.Chat.Storage;

namespace Ixrito.Chat.Application;

public interface IChatRemote
{
    string? ConnectionString();
    void SaveConnectionString(string connectionString);
    IChatStore OpenStore();
    Task<IReadOnlyList<RagHit>> RetrieveAsync(string query, CancellationToken ct = default);
}
