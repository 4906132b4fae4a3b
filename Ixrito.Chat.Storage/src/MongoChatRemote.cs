using Ixrito.Chat.Application;

namespace Ixrito.Chat.Storage;

/// <summary>
/// Chat's DocumentDB client. Problems are reported through the callback it is given, standard
/// error by default.
///
/// <para><see cref="ConnectionString"/> is the authority for storage, and every other method reads
/// through it rather than remembering a value.</para>
/// </summary>
public sealed class MongoChatRemote : IChatRemote
{
    private readonly Action<string> _report;

    public MongoChatRemote(Action<string>? report = null)
    {
        _report = report ?? Console.Error.WriteLine;
    }

    /// <summary>
    /// Read on every call, so a saved or cleared string applies to the next OpenStore.
    /// </summary>
    public string? ConnectionString() => MongoChatStore.ConnectionString();

    public void SaveConnectionString(string? connectionString)
    {
        // Null or empty clears the saved string by deleting the file; with no file it does
        // nothing.
        if (!string.IsNullOrEmpty(connectionString))
        {
            // The parent directory may not exist before the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(MongoChatStore.ConnectionFile)!);
            File.WriteAllText(MongoChatStore.ConnectionFile, connectionString);
        }
        else if (File.Exists(MongoChatStore.ConnectionFile))
        {
            File.Delete(MongoChatStore.ConnectionFile);
        }
    }

    public IChatStore? OpenStore()
    {
        var connection = ConnectionString();

        // No connection returns null silently; a failing constructor is reported and also returns
        // null.
        if (connection is null)
        {
            return null;
        }

        try
        {
            return new MongoChatStore(connection);
        }
        catch (Exception ex)
        {
            _report($"ixrito-chat: bad DocumentDB connection string — {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Searches the retrieval chunks over the process's connection. With no connection, or one the
    /// retriever cannot open, it finds nothing.
    /// </summary>
    public Task<IReadOnlyList<RagHit>> RetrieveAsync(string query, CancellationToken ct = default)
    {
        // Built once and then reused; a failed attempt leaves it null so the next call tries
        // again.
        if (_retriever is null)
        {
            var connection = ConnectionString();

            if (connection is not null)
            {
                try
                {
                    _retriever = new RagRetriever(connection);
                }
                catch (Exception)
                {
                }
            }
        }

        // Without a retriever, retrieval yields an empty list instead of throwing.
        return _retriever is null
            ? Task.FromResult<IReadOnlyList<RagHit>>(Array.Empty<RagHit>())
            : _retriever.SearchAsync(query, ct: ct);
    }

    // Constructed lazily, on the first retrieval.
    private RagRetriever? _retriever;
}
