/*
 * Reads simulation-harness runs back from a MongoDB-compatible collection and turns each stored
 * document into a SimRun record. Every public query first checks Available and otherwise returns
 * an empty result, then goes through Runs(), which resolves the connection string and reuses one
 * cached client. Recent and History leave the image and step fields out on the server side, while
 * Read returns the full document. Map and its small helpers turn missing or wrongly typed fields
 * into fixed fallbacks, so a partial document still yields a record instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Chat.Storage;

/// One persisted simulation run, as the harness uploaded it, including the
/// baseline, snapshot and diff PNG bytes when they were read.
public sealed record SimRun(
    string TestId,
    string Description,
    string RunId,
    string? Commit,
    DateTime Ts,
    double DiffPct,
    bool Pass,
    bool IsNew,
    bool SizeMismatch,
    bool Skipped,
    string Kind,
    string? Error,
    byte[]? BaselinePng,
    byte[]? SnapshotPng,
    byte[]? DiffPng,
    string? BaselineSha,
    string? Design,
    string? DesignVerdict,
    string? DesignNote,
    string? ReviewedBy,
    IReadOnlyList<SimReviewNote> Notes);

/// The DocumentDB collection the simulation harness uploads to, read back by the
/// review console.
public static class SimRunStore
{
    /// The connection string that opens this store.
    public const string EnvVar = "IXRITOSIM_MONGO";

    /// An explicit connection string, ahead of every other source.
    public static Func<string?> ConnectionStringOverride { get; set; } = () => null;

    private const string Database = "ixrito_sim";

    /// <summary>
    /// ClientLock guards _clientConn and _client together, so a thread never sees a client paired
    /// with a different connection string.
    /// </summary>
    private static readonly object ClientLock = new();
    private static string? _clientConn;
    private static MongoClient? _client;

    /// <summary>
    /// ConnectionString() runs again on every check, so a changed environment variable or saved
    /// file is picked up without a restart.
    /// </summary>
    public static bool Available => ConnectionString() is { Length: > 0 };

    private static string ConnFile =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".ixrito", "simconsole-conn");

    /// <summary>
    /// Resolves the connection in a fixed order: override, then environment variable, then the
    /// saved file; at each step an empty value counts as absent and falls through to the next
    /// source.
    /// </summary>
    private static string? ConnectionString()
    {
        if (ConnectionStringOverride() is { Length: > 0 } given) return given;

        var env = Environment.GetEnvironmentVariable(EnvVar);
        if (env is { Length: > 0 }) return env;

        try
        {
            // Whitespace is trimmed, so a file holding only a newline gives null rather than an
            // empty connection string.
            return File.Exists(ConnFile) ? File.ReadAllText(ConnFile).Trim() is { Length: > 0 } saved ? saved : null : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable saved file just means there is no saved connection.
            return null;
        }
    }

    private static IMongoCollection<BsonDocument> Runs()
    {
        // Callers reach this only after checking Available, but the string is resolved again here,
        // so it can still be missing if a source changed in between.
        var conn = ConnectionString()
                   ?? throw new InvalidOperationException($"Set ${EnvVar} to the harness DocumentDB connection.");
        lock (ClientLock)
        {
            // The client is rebuilt only when the resolved string differs from the cached one;
            // otherwise the existing client is reused.
            if (_client is null || conn != _clientConn)
            {
                _client = new MongoClient(DocumentDatabase.Settings(conn));
                _clientConn = conn;
            }
            return _client.GetDatabase(Database).GetCollection<BsonDocument>("runs");
        }
    }

    /// Newest first, without images. `failingOnly` pushes the "not passed and not
    /// skipped" filter into the query, so the limit fills with failures.
    public static IReadOnlyList<SimRun> Recent(int limit = 50, bool failingOnly = false)
    {
        // When no connection is configured the console gets an empty list instead of the exception
        // Runs() would throw.
        if (!Available) return [];
        // Ne(true) also matches documents that lack the field, so a run with no "pass" value
        // counts as failing.
        var filter = failingOnly
            ? Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Ne("pass", true),
                Builders<BsonDocument>.Filter.Ne("skipped", true))
            : FilterDefinition<BsonDocument>.Empty;
        // Clamp keeps the server limit between 1 and 200: a limit of 0 asks for 1 run, and 500
        // asks for 200.
        return [..Runs()
            .Find(filter)
            .Project(WithoutImages)
            .Sort(Builders<BsonDocument>.Sort.Descending("ts"))
            .Limit(Math.Clamp(limit, 1, 200))
            .ToList()
            .Select(Map)];
    }

    /// One test's newest run, images included. With a commit, that exact
    /// commit's; without one, the newest overall.
    public static SimRun? Read(string testId, string? commit = null)
    {
        if (!Available) return null;
        // With no commit, any commit matches and the newest run wins; with a commit, the match
        // must be exact.
        var filter = commit is null
            ? Builders<BsonDocument>.Filter.Eq("testId", testId)
            : Builders<BsonDocument>.Filter.And(
                Builders<BsonDocument>.Filter.Eq("testId", testId),
                Builders<BsonDocument>.Filter.Eq("gitCommit", commit));
        var doc = Runs()
            .Find(filter)
            .Sort(Builders<BsonDocument>.Sort.Descending("ts"))
            .Limit(1)
            .FirstOrDefault();
        return doc is null ? null : Map(doc);
    }

    /// Up to <paramref name="limit"/> runs of one test, newest first, without their
    /// images.
    public static IReadOnlyList<SimRun> History(string testId, int limit = 10)
    {
        if (!Available) return [];
        // Same clamp as Recent but capped at 50, so History("x", 100) returns at most 50 runs.
        return [..Runs()
            .Find(Builders<BsonDocument>.Filter.Eq("testId", testId))
            .Project(WithoutImages)
            .Sort(Builders<BsonDocument>.Sort.Descending("ts"))
            .Limit(Math.Clamp(limit, 1, 50))
            .ToList()
            .Select(Map)];
    }

    /// <summary>
    /// "steps" is excluded along with the images, so list views never load it.
    /// </summary>
    private static ProjectionDefinition<BsonDocument> WithoutImages =>
        Builders<BsonDocument>.Projection
            .Exclude("snapshotPng").Exclude("diffPng").Exclude("baselinePng")
            .Exclude("steps");

    /// <summary>
    /// The commit is read with an empty-string fallback, so Commit comes back as "" rather than
    /// null when absent; a missing timestamp becomes DateTime.MinValue, and a diffPct of any
    /// numeric BSON type is converted to double.
    /// </summary>
    internal static SimRun Map(BsonDocument d) =>
        new(Str(d, "testId", "?"),
            Str(d, "description", ""),
            Str(d, "runId", ""),
            Str(d, "gitCommit", ""),
            d.TryGetValue("ts", out var ts) && ts.IsValidDateTime ? ts.ToUniversalTime() : DateTime.MinValue,
            d.TryGetValue("diffPct", out var pct) && pct.IsNumeric ? pct.ToDouble() : 0,
            Bool(d, "pass"),
            Bool(d, "isNew"),
            Bool(d, "sizeMismatch"),
            Bool(d, "skipped"),
            Str(d, "kind", "snapshot"),
            Nullable(d, "error"),
            Bytes(d, "baselinePng"),
            Bytes(d, "snapshotPng"),
            Bytes(d, "diffPng"),
            Nullable(d, "baselineSha"),
            Nullable(d, "design"),
            Nullable(d, "designVerdict"),
            Nullable(d, "designNote"),
            Nullable(d, "reviewedBy"),
            Notes(d));

    private static string Str(BsonDocument d, string key, string fallback) =>
        d.TryGetValue(key, out var v) && v.IsString ? v.AsString : fallback;

    /// <summary>
    /// Empty and non-string values both map to null, so callers test for null only.
    /// </summary>
    private static string? Nullable(BsonDocument d, string key) =>
        d.TryGetValue(key, out var v) && v.IsString && v.AsString.Length > 0 ? v.AsString : null;

    /// <summary>
    /// Only a real BSON boolean true counts; a string such as "true" reads as false.
    /// </summary>
    private static bool Bool(BsonDocument d, string key) =>
        d.TryGetValue(key, out var v) && v.IsBoolean && v.AsBoolean;

    private static byte[]? Bytes(BsonDocument d, string key)
    {
        // Images are stored as base64 strings; a missing, empty or non-string field gives null.
        if (!d.TryGetValue(key, out var v) || !v.IsString || v.AsString.Length == 0) return null;
        // Malformed base64 also gives null, so a corrupt image does not cause the whole run to
        // fail.
        try { return Convert.FromBase64String(v.AsString); }
        catch (FormatException) { return null; }
    }

    /// The review notes a run carries, in the order the harness wrote them.
    private static IReadOnlyList<SimReviewNote> Notes(BsonDocument d)
    {
        if (!d.TryGetValue("reviewNotes", out var v) || !v.IsBsonArray) return [];
        var notes = new List<SimReviewNote>();
        foreach (var raw in v.AsBsonArray)
        {
            // Array entries that are not embedded documents are skipped, while the remaining notes
            // keep their order.
            if (raw is not BsonDocument n) continue;
            notes.Add(new SimReviewNote(
                n.TryGetValue("at", out var at) && at.IsValidDateTime ? at.ToUniversalTime() : DateTime.MinValue,
                Str(n, "by", "?"),
                Str(n, "role", "note"),
                Str(n, "text", ""),
                Nullable(n, "kind"),
                Nullable(n, "question")));
        }
        return notes;
    }
}
