using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Chat.Storage;

// The chat store's MongoDB provider: one collection per kind of record, each
// keyed on _id. Every document holds the record's ChatJson body.
public sealed class MongoChatStore : IChatStore
{
    public const string EnvVar = "IXRITO_CHAT_MONGO";
    public const string DefaultDatabase = "ixrito_chat";

    private readonly IMongoCollection<BsonDocument> _sessions;
    private readonly IMongoCollection<BsonDocument> _settings;
    private readonly IMongoCollection<BsonDocument> _projects;
    private readonly IMongoCollection<BsonDocument> _agents;
    private readonly IMongoCollection<BsonDocument> _runs;
    private readonly IMongoCollection<BsonDocument> _runners;
    private readonly IMongoCollection<BsonDocument> _schedules;
    private readonly IMongoCollection<BsonDocument> _workflows;
    private readonly IMongoCollection<BsonDocument> _tombstones;

    public string DatabaseName { get; }

    /// <summary>
    /// The per-user file under the home folder, at .ixrito/chat/connection.
    /// </summary>
    public static string ConnectionFile => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixrito", "chat", "connection");

    public static string? ConnectionString() => Ixrito.Persistence.DocumentConnection.Resolve("chat");

    /// <summary>
    /// Every collection handle is taken here once and shared by all later calls, so the instance
    /// needs no other setup before use.
    /// </summary>
    public MongoChatStore(string connectionString, string? database = null)
    {
        // A database name passed by the caller wins; only when it is null does the shared resolver
        // choose one for "chat".
        DatabaseName = database ?? Ixrito.Persistence.DocumentDatabaseName.ResolveUnbundled("chat");
        var db = Ixrito.Persistence.DocumentDatabase.Connect(connectionString, DatabaseName);
        // These are only handles: MongoDB creates a collection on its first write, so a fresh
        // database needs no schema step.
        _sessions = db.GetCollection<BsonDocument>("sessions");
        _settings = db.GetCollection<BsonDocument>("settings");
        _projects = db.GetCollection<BsonDocument>("projects");
        _agents = db.GetCollection<BsonDocument>("agents");
        _runs = db.GetCollection<BsonDocument>("runs");
        _runners = db.GetCollection<BsonDocument>("runners");
        _schedules = db.GetCollection<BsonDocument>("schedules");
        _workflows = db.GetCollection<BsonDocument>("workflows");
        _tombstones = db.GetCollection<BsonDocument>("tombstones");
    }

    public async Task<IReadOnlyList<ChatSessionHeader>> ListSessionsAsync(CancellationToken ct)
    {
        // The projection limits the result to the five header fields, so the rest of each session
        // body is not sent for a listing.
        var docs = await _sessions.Find(FilterDefinition<BsonDocument>.Empty)
            .Project(Builders<BsonDocument>.Projection
                .Include("_id").Include("title").Include("updatedUtc").Include("projectId").Include("agentIds"))
            .ToListAsync(ct).ConfigureAwait(false);
        return docs.Select(d =>
        {
            // A missing title becomes an empty string, and a missing or null updatedUtc becomes
            // default(DateTime), which sorts last in the newest-first order below. A missing or
            // null projectId gives a null project.
            var h = new ChatSessionHeader(
                d["_id"].AsString,
                d.GetValue("title", "").AsString,
                d.GetValue("updatedUtc", BsonNull.Value).ToNullableUniversalTime() ?? default,
                d.GetValue("projectId", BsonNull.Value) is { IsBsonNull: false } pv ? pv.AsString : null);
            // A missing or non-array agentIds gives an empty list, and non-string entries are
            // dropped, so ["a", 3, "b"] becomes ["a", "b"].
            h.AgentIds = (d.GetValue("agentIds", BsonNull.Value) as BsonArray)
                ?.Where(v => v.IsString).Select(v => v.AsString).ToArray()
                ?? (IReadOnlyList<string>)Array.Empty<string>();
            return h;
        })
            .OrderByDescending(h => h.UpdatedUtc)
            .ToList();
    }

    public async Task<ChatSessionData?> LoadSessionAsync(string id, CancellationToken ct)
    {
        // The lookup is by _id only. The result is null both when no document exists and when
        // FromDocument cannot read the body.
        var doc = await _sessions.Find(Builders<BsonDocument>.Filter.Eq("_id", id)).FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        return doc is null ? null : FromDocument(doc);
    }

    /// <summary>
    /// With upsert, the first save inserts and later saves replace the whole document, so fields
    /// absent from the new JSON are gone afterwards.
    /// </summary>
    public Task SaveSessionAsync(ChatSessionData session, CancellationToken ct) =>
        _sessions.ReplaceOneAsync(
            Builders<BsonDocument>.Filter.Eq("_id", session.Id),
            ToDocument(session),
            new ReplaceOptions { IsUpsert = true },
            ct);

    // Removes the session document, then records a tombstone for it.
    public async Task DeleteSessionAsync(string id, CancellationToken ct)
    {
        // The delete result is not checked, so a tombstone is written even when no session
        // matched. If the delete throws, no tombstone is written.
        await _sessions.DeleteOneAsync(Builders<BsonDocument>.Filter.Eq("_id", id), ct).ConfigureAwait(false);
        await SaveTombstoneAsync(
                new ChatTombstone("session", id, DateTime.UtcNow), ct)
            .ConfigureAwait(false);
    }

    public async Task<ChatSettingsData?> LoadSettingsAsync(CancellationToken ct)
    {
        // Settings live in a single document whose _id is the fixed key "app", which both load and
        // save use.
        var doc = await _settings.Find(Builders<BsonDocument>.Filter.Eq("_id", "app")).FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        // Null covers both a missing document and a body that SettingsFromDocument rejects.
        return doc is null ? null : SettingsFromDocument(doc);
    }

    public Task SaveSettingsAsync(ChatSettingsData settings, CancellationToken ct) =>
        _settings.ReplaceOneAsync(
            Builders<BsonDocument>.Filter.Eq("_id", "app"),
            SettingsToDocument(settings),
            new ReplaceOptions { IsUpsert = true },
            ct);

    public async Task<IReadOnlyList<ChatProjectData>> ListProjectsAsync(CancellationToken ct)
    {
        // Every document is read, unreadable ones become null and are dropped by OfType, and the
        // rest are sorted by name ignoring case.
        var docs = await _projects.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        return docs.Select(ProjectFromDocument)
            .OfType<ChatProjectData>()
            .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public Task SaveProjectAsync(ChatProjectData project, CancellationToken ct)
    {
        // The record goes through the shared ChatJson options first. Then _id is forced to the id,
        // and updatedUtc is overwritten with a native BSON date instead of the serialized string.
        var doc = BsonDocument.Parse(JsonSerializer.Serialize(project, ChatJson.Options));
        doc["_id"] = project.Id;
        doc["updatedUtc"] = project.UpdatedUtc;
        return _projects.ReplaceOneAsync(
            Builders<BsonDocument>.Filter.Eq("_id", project.Id),
            doc,
            new ReplaceOptions { IsUpsert = true },
            ct);
    }

    public async Task DeleteProjectAsync(string id, CancellationToken ct)
    {
        // This runs in the same delete-then-tombstone order as sessions, and the tombstone is
        // written whether or not a project matched.
        await _projects.DeleteOneAsync(Builders<BsonDocument>.Filter.Eq("_id", id), ct).ConfigureAwait(false);
        await SaveTombstoneAsync(new ChatTombstone("project", id, DateTime.UtcNow), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The caller's document is changed in place: _id is removed and updatedUtc is rewritten. Only
    /// JsonException maps to null here.
    /// </summary>
    internal static ChatProjectData? ProjectFromDocument(BsonDocument doc)
    {
        doc.Remove("_id");
        // A native date becomes round-trip ISO "O" text in UTC, which the JSON deserializer can
        // read. Any other value becomes its own text, and a missing field becomes "".
        doc["updatedUtc"] = doc.GetValue("updatedUtc", BsonNull.Value) is BsonDateTime d
            ? d.ToUniversalTime().ToString("O")
            : doc.GetValue("updatedUtc", "").ToString();
        try
        {
            return JsonSerializer.Deserialize<ChatProjectData>(doc.ToJson(), ChatJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<ChatAgentData>> ListAgentsAsync(CancellationToken ct)
    {
        var docs = await _agents.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        return docs.Select(AgentFromDocument)
            .OfType<ChatAgentData>()
            .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public Task SaveAgentAsync(ChatAgentData agent, CancellationToken ct)
    {
        var doc = BsonDocument.Parse(JsonSerializer.Serialize(agent, ChatJson.Options));
        doc["_id"] = agent.Id;
        doc["updatedUtc"] = agent.UpdatedUtc;
        return _agents.ReplaceOneAsync(
            Builders<BsonDocument>.Filter.Eq("_id", agent.Id),
            doc,
            new ReplaceOptions { IsUpsert = true },
            ct);
    }

    public async Task<IReadOnlyList<RunnerData>> ListRunnersAsync(CancellationToken ct)
    {
        var docs = await _runners.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        // Runners are ordered by DisplayName rather than Name, ignoring case.
        return docs.Select(RunnerFromDocument)
            .OfType<RunnerData>()
            .OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public Task SaveRunnerAsync(RunnerData runner, CancellationToken ct)
    {
        var doc = BsonDocument.Parse(JsonSerializer.Serialize(runner, ChatJson.Options));
        doc["_id"] = runner.Id;
        doc["updatedUtc"] = runner.UpdatedUtc;
        return _runners.ReplaceOneAsync(
            Builders<BsonDocument>.Filter.Eq("_id", runner.Id),
            doc,
            new ReplaceOptions { IsUpsert = true },
            ct);
    }

    public async Task DeleteRunnerAsync(string id, CancellationToken ct)
    {
        await _runners.DeleteOneAsync(Builders<BsonDocument>.Filter.Eq("_id", id), ct).ConfigureAwait(false);
        await SaveTombstoneAsync(new ChatTombstone("runner", id, DateTime.UtcNow), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the project, agent, session and settings readers, this one also maps FormatException
    /// to null. It also runs the _id and updatedUtc rewrite inside the try.
    /// </summary>
    internal static RunnerData? RunnerFromDocument(BsonDocument doc)
    {
        try
        {
            doc.Remove("_id");
            doc["updatedUtc"] = doc.GetValue("updatedUtc", BsonNull.Value) is BsonDateTime d
                ? d.ToUniversalTime().ToString("O")
                : doc.GetValue("updatedUtc", "").ToString()!;
            return JsonSerializer.Deserialize<RunnerData>(doc.ToJson(), ChatJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<ChatScheduleData>> ListSchedulesAsync(CancellationToken ct)
    {
        var docs = await _schedules.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        // Unreadable schedule documents are dropped silently, so the list can be shorter than the
        // collection.
        return docs.Select(ScheduleFromDocument)
            .OfType<ChatScheduleData>()
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public Task SaveScheduleAsync(ChatScheduleData schedule, CancellationToken ct)
    {
        var doc = BsonDocument.Parse(JsonSerializer.Serialize(schedule, ChatJson.Options));
        doc["_id"] = schedule.Id;
        doc["updatedUtc"] = schedule.UpdatedUtc;
        return _schedules.ReplaceOneAsync(
            Builders<BsonDocument>.Filter.Eq("_id", schedule.Id),
            doc,
            new ReplaceOptions { IsUpsert = true },
            ct);
    }

    public async Task DeleteScheduleAsync(string id, CancellationToken ct)
    {
        await _schedules.DeleteOneAsync(Builders<BsonDocument>.Filter.Eq("_id", id), ct).ConfigureAwait(false);
        await SaveTombstoneAsync(new ChatTombstone("schedule", id, DateTime.UtcNow), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// This follows the runner reader step for step: the document is changed in place, and JSON or
    /// format errors give null.
    /// </summary>
    internal static ChatScheduleData? ScheduleFromDocument(BsonDocument doc)
    {
        try
        {
            doc.Remove("_id");
            doc["updatedUtc"] = doc.GetValue("updatedUtc", BsonNull.Value) is BsonDateTime d
                ? d.ToUniversalTime().ToString("O")
                : doc.GetValue("updatedUtc", "").ToString()!;
            return JsonSerializer.Deserialize<ChatScheduleData>(doc.ToJson(), ChatJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<WorkflowData>> ListWorkflowsAsync(CancellationToken ct)
    {
        var docs = await _workflows.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        return docs.Select(WorkflowFromDocument)
            .OfType<WorkflowData>()
            .OrderBy(w => w.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The document is built by WorkflowToDocument, which shares the _id and native-date layout
    /// used for the other record kinds.
    /// </summary>
    public Task SaveWorkflowAsync(WorkflowData workflow, CancellationToken ct) =>
        _workflows.ReplaceOneAsync(
            Builders<BsonDocument>.Filter.Eq("_id", workflow.Id),
            WorkflowToDocument(workflow),
            new ReplaceOptions { IsUpsert = true },
            ct);

    /// <summary>
    /// The JSON body with _id set to the workflow id and updatedUtc as a BSON date.
    /// SaveWorkflowAsync sends this to the upsert.
    /// </summary>
    internal static BsonDocument WorkflowToDocument(WorkflowData workflow)
    {
        var doc = BsonDocument.Parse(JsonSerializer.Serialize(workflow, ChatJson.Options));
        doc["_id"] = workflow.Id;
        doc["updatedUtc"] = workflow.UpdatedUtc;
        return doc;
    }

    public async Task DeleteWorkflowAsync(string id, CancellationToken ct)
    {
        await _workflows.DeleteOneAsync(Builders<BsonDocument>.Filter.Eq("_id", id), ct).ConfigureAwait(false);
        await SaveTombstoneAsync(new ChatTombstone("workflow", id, DateTime.UtcNow), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The caller's document loses _id and has its date turned to text before deserializing.
    /// Malformed content gives null instead of throwing.
    /// </summary>
    internal static WorkflowData? WorkflowFromDocument(BsonDocument doc)
    {
        try
        {
            doc.Remove("_id");
            doc["updatedUtc"] = doc.GetValue("updatedUtc", BsonNull.Value) is BsonDateTime d
                ? d.ToUniversalTime().ToString("O")
                : doc.GetValue("updatedUtc", "").ToString()!;
            return JsonSerializer.Deserialize<WorkflowData>(doc.ToJson(), ChatJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<AgentRunData>> ListRunsAsync(CancellationToken ct)
    {
        var docs = await _runs.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        // Runs are sorted newest first by StartedUtc, not by updatedUtc or name as the other lists
        // are.
        return docs.Select(RunFromDocument)
            .OfType<AgentRunData>()
            .OrderByDescending(r => r.StartedUtc)
            .ToList();
    }

    /// <summary>
    /// Runs have no delete method here, so no tombstone is ever written for the "run" kind by this
    /// class.
    /// </summary>
    public Task SaveRunAsync(AgentRunData run, CancellationToken ct)
    {
        var doc = BsonDocument.Parse(JsonSerializer.Serialize(run, ChatJson.Options));
        doc["_id"] = run.Id;
        doc["updatedUtc"] = run.UpdatedUtc;
        return _runs.ReplaceOneAsync(
            Builders<BsonDocument>.Filter.Eq("_id", run.Id),
            doc,
            new ReplaceOptions { IsUpsert = true },
            ct);
    }

    /// <summary>
    /// The date conversion only touches updatedUtc. StartedUtc and any other dates are left as the
    /// serializer wrote them.
    /// </summary>
    internal static AgentRunData? RunFromDocument(BsonDocument doc)
    {
        try
        {
            doc.Remove("_id");
            doc["updatedUtc"] = doc.GetValue("updatedUtc", BsonNull.Value) is BsonDateTime d
                ? d.ToUniversalTime().ToString("O")
                : doc.GetValue("updatedUtc", "").ToString()!;
            return JsonSerializer.Deserialize<AgentRunData>(doc.ToJson(), ChatJson.Options);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return null;
        }
    }

    public async Task DeleteAgentAsync(string id, CancellationToken ct)
    {
        // The agent document goes first, then an "agent" tombstone stamped with the current UTC
        // time.
        await _agents.DeleteOneAsync(Builders<BsonDocument>.Filter.Eq("_id", id), ct).ConfigureAwait(false);
        await SaveTombstoneAsync(new ChatTombstone("agent", id, DateTime.UtcNow), ct)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ChatTombstone>> ListTombstonesAsync(CancellationToken ct)
    {
        var docs = await _tombstones.Find(FilterDefinition<BsonDocument>.Empty).ToListAsync(ct).ConfigureAwait(false);
        // Tombstones missing a field or holding a wrong field type are skipped, and the result is
        // not sorted.
        return docs.Select(TombstoneFromDocument).OfType<ChatTombstone>().ToList();
    }

    public async Task SaveTombstoneAsync(ChatTombstone tombstone, CancellationToken ct)
    {
        // The key from the tombstone is the _id, so each kind-and-id pair holds at most one
        // tombstone.
        var existing = await _tombstones.Find(Builders<BsonDocument>.Filter.Eq("_id", tombstone.Key))
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (existing is not null)
        {
            var current = TombstoneFromDocument(existing);
            // The later deletion time is kept. If the stored time is 10:00 and the new one 09:00,
            // nothing is written, and an equal time is also skipped. A stored tombstone that
            // cannot be read is overwritten.
            if (current is not null && current.DeletedUtc >= tombstone.DeletedUtc)
            {
                return;
            }
        }
        // deletedUtc is kept as a native BSON date, which lets the purge filter below compare it
        // on the server.
        var doc = new BsonDocument
        {
            ["_id"] = tombstone.Key,
            ["kind"] = tombstone.Kind,
            ["docId"] = tombstone.Id,
            ["deletedUtc"] = tombstone.DeletedUtc
        };
        // The find and the replace are two separate calls, with an upsert so a missing tombstone
        // is inserted.
        await _tombstones.ReplaceOneAsync(
            Builders<BsonDocument>.Filter.Eq("_id", tombstone.Key),
            doc,
            new ReplaceOptions { IsUpsert = true },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The comparison is strictly less than. With a cutoff T, a tombstone deleted just before T is
    /// removed, and one deleted exactly at T is kept.
    /// </summary>
    public Task PurgeTombstonesAsync(DateTime olderThanUtc, CancellationToken ct) =>
        _tombstones.DeleteManyAsync(
            Builders<BsonDocument>.Filter.Lt("deletedUtc", olderThanUtc),
            ct);

    /// <summary>
    /// All three fields must be present with the right BSON type, or the tombstone is treated as
    /// unreadable. deletedUtc is returned as UTC.
    /// </summary>
    internal static ChatTombstone? TombstoneFromDocument(BsonDocument doc)
    {
        if (doc.GetValue("kind", BsonNull.Value) is not BsonString kind)
        {
            return null;
        }
        if (doc.GetValue("docId", BsonNull.Value) is not BsonString docId)
        {
            return null;
        }
        if (doc.GetValue("deletedUtc", BsonNull.Value) is not BsonDateTime deleted)
        {
            return null;
        }
        return new ChatTombstone(kind.Value, docId.Value, deleted.ToUniversalTime());
    }

    /// <summary>
    /// Agents get the same in-place _id removal and date-to-text rewrite as sessions, and only
    /// JsonException maps to null.
    /// </summary>
    internal static ChatAgentData? AgentFromDocument(BsonDocument doc)
    {
        doc.Remove("_id");
        doc["updatedUtc"] = doc.GetValue("updatedUtc", BsonNull.Value) is BsonDateTime d
            ? d.ToUniversalTime().ToString("O")
            : doc.GetValue("updatedUtc", "").ToString();
        try
        {
            // The stored JSON body, without the _id.
            return JsonSerializer.Deserialize<ChatAgentData>(doc.ToJson(), ChatJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static BsonDocument SettingsToDocument(ChatSettingsData settings)
    {
        // The settings' JSON body as one fixed document under "_id":"app".
        var doc = BsonDocument.Parse(JsonSerializer.Serialize(settings, ChatJson.Options));
        // Writing "app" here means every save replaces the one settings document, whatever id the
        // settings body might carry.
        doc["_id"] = "app";
        doc["updatedUtc"] = settings.UpdatedUtc;
        return doc;
    }

    /// <summary>
    /// The caller's document is changed in place. The returned value is whatever the sanitiser
    /// gives back for the deserialized settings.
    /// </summary>
    internal static ChatSettingsData? SettingsFromDocument(BsonDocument doc)
    {
        doc.Remove("_id");
        doc["updatedUtc"] = doc.GetValue("updatedUtc", BsonNull.Value) is BsonDateTime d
            ? d.ToUniversalTime().ToString("O")
            : doc.GetValue("updatedUtc", "").ToString();
        try
        {
            // The sanitiser may itself return null, so a readable but rejected settings body loads
            // the same as a missing one.
            return ChatSettingsSanitiser.SanitiseOrNull(
                JsonSerializer.Deserialize<ChatSettingsData>(doc.ToJson(), ChatJson.Options));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // The session's JSON body with its id as _id and updatedUtc stored as a
    // native BSON date.
    internal static BsonDocument ToDocument(ChatSessionData session)
    {
        // The JSON is parsed back into BSON so the _id and date fields can be set before the
        // upsert.
        var doc = BsonDocument.Parse(JsonSerializer.Serialize(session, ChatJson.Options));
        doc["_id"] = session.Id;
        doc["updatedUtc"] = session.UpdatedUtc;
        return doc;
    }

    internal static ChatSessionData? FromDocument(BsonDocument doc)
    {
        // Replace the BsonDateTime with its ISO-O string before handing
        // the body to the shared deserializer, which knows nothing of BSON.
        doc.Remove("_id");
        // Only a BsonDateTime is reformatted. A string keeps its own text, and a missing or null
        // field becomes "" here.
        doc["updatedUtc"] = doc.GetValue("updatedUtc", BsonNull.Value) is BsonDateTime d
            ? d.ToUniversalTime().ToString("O")
            : doc.GetValue("updatedUtc", "").ToString();
        try
        {
            // A body the shared deserializer cannot read gives null, so LoadSessionAsync reports
            // it the same way as a missing session.
            return JsonSerializer.Deserialize<ChatSessionData>(doc.ToJson(), ChatJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
