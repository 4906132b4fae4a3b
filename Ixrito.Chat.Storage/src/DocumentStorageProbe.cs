using Ixrito.Chat.Application;
using MongoDB.Bson;
using MongoDB.Driver;
using Ixrito.Persistence;

namespace Ixrito.Chat.Storage;

/// <summary>Chat's default storage probe: a short ping against the given document database.</summary>
public sealed class DocumentStorageProbe : IStorageProbe
{
    public async Task<StorageProbeResult> ProbeAsync(string connectionString, CancellationToken ct)
    {
        // Any failure, including a malformed connection string, becomes a failed result, but
        // cancellation still propagates.
        try
        {
            // The ping runs against admin, so it does not depend on Chat's own database name.
            var admin = DocumentDatabase.Connect(connectionString, database: "admin");
            await admin.RunCommandAsync<BsonDocument>(new BsonDocument("ping", 1), cancellationToken: ct).ConfigureAwait(false);
            return new StorageProbeResult(true, "reached the database");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new StorageProbeResult(false, Reason(ex, connectionString));
        }
    }

    /// <summary>
    /// A connection failure reports the exception type and the driver's first line, with the
    /// connection string itself masked and the line cut to 140 characters.
    /// </summary>
    private static string Reason(Exception ex, string connectionString)
    {
        var firstLine = ex.Message.Split('\n', 2)[0].Trim();
        // Skipped when empty because string.Replace throws on an empty search value.
        if (connectionString.Length > 0)
        {
            // Keeps the connection string, and any credentials in it, out of the reported reason.
            firstLine = firstLine.Replace(connectionString, "<connection>", StringComparison.Ordinal);
        }

        // A 200-character line becomes its first 140 characters plus "…".
        if (firstLine.Length > 140)
        {
            firstLine = firstLine[..140] + "…";
        }

        return $"could not connect — {ex.GetType().Name}: {firstLine}";
    }
}
