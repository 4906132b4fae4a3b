/*
 * Defines the MongoDB document shapes for the datafactory module and converts them to and from the
 * application's summary, detail and domain types. Enum values are stored as member names and read
 * back with Enum.Parse, so a stored string that matches no member throws on conversion. Stored
 * timestamps are returned through StoredTime.ToUtc. Graph nodes, edges and schema fields are
 * embedded inside their parent document. [BsonIgnoreExtraElements] lets a document load even when
 * the stored record has fields these classes lack.
 */
using Ixrito.DataFactory.Application;
using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.Datasets;
using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Pipelines;
using Ixrito.DataFactory.Application.Triggers;
using Ixrito.Persistence;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.DataFactory.Storage;

[BsonIgnoreExtraElements]
public sealed class PipelineDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Description { get; set; } = "";
    public string Source { get; set; } = "";
    public string Sink { get; set; } = "";
    public string Trigger { get; set; } = "";
    /// <summary>
    /// The default is the Succeeded name, so a pipeline saved without a state reads back as
    /// Succeeded.
    /// </summary>
    public string State { get; set; } = nameof(PipelineState.Succeeded);
    public DateTime? LastRunAt { get; set; }
    /// <summary>
    /// Durations are kept as raw ticks; ToSummary converts each with TimeSpan.FromTicks, keeping
    /// the stored order and count.
    /// </summary>
    public List<long> LastTenDurationTicks { get; set; } = [];
    public string Container { get; set; } = "";
    public int Concurrency { get; set; } = 1;
    /// <summary>
    /// Left at zero, this becomes TimeSpan.Zero in ToDetail.
    /// </summary>
    public long TimeoutTicks { get; set; }
    public string Owner { get; set; } = "";
    public DateTime? LastPublishedAt { get; set; }
    /// <summary>
    /// The whole graph lives in this document: ToDetail reads only node titles, while ToGraph maps
    /// every node and edge.
    /// </summary>
    public List<ActivityNodeDocument> Nodes { get; set; } = [];
    public List<ActivityEdgeDocument> Edges { get; set; } = [];
    public bool IsDirty { get; set; }

    public PipelineSummary ToSummary() => new(
        Id, Folder, Source, Sink, Trigger, Enum.Parse<PipelineState>(State),
        StoredTime.ToUtc(LastRunAt), [.. LastTenDurationTicks.Select(TimeSpan.FromTicks)]);

    public PipelineDetail ToDetail() => new(
        Id, Folder, Description, Trigger, Container, Concurrency, TimeSpan.FromTicks(TimeoutTicks),
        Owner, StoredTime.ToUtc(LastPublishedAt),
        [.. Nodes.Select(n => n.Title)]);

    public PipelineGraph ToGraph() => new(
        Id, [.. Nodes.Select(n => n.ToDomain())], [.. Edges.Select(e => e.ToDomain())], Trigger);
}

[BsonIgnoreExtraElements]
public sealed class ActivityNodeDocument
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Owner { get; set; } = nameof(ActivityOwner.Agent);
    public string ClassName { get; set; } = "";
    public int Lines { get; set; }
    public string? InputDataset { get; set; }
    public string? OutputDataset { get; set; }

    public ActivityNode ToDomain() => new(Id, Title, Kind,
        Enum.Parse<ActivityOwner>(Owner), ClassName, Lines, InputDataset, OutputDataset);

    public static ActivityNodeDocument From(ActivityNode n) => new()
    {
        Id = n.Id, Title = n.Title, Kind = n.Kind, Owner = n.Owner.ToString(), ClassName = n.ClassName,
        Lines = n.Lines, InputDataset = n.InputDataset, OutputDataset = n.OutputDataset
    };
}

[BsonIgnoreExtraElements]
public sealed class ActivityEdgeDocument
{
    public string FromId { get; set; } = "";
    public string ToId { get; set; } = "";
    public string? Branch { get; set; }

    /// <summary>
    /// Branch is nullable and is carried through unchanged in both directions.
    /// </summary>
    public ActivityEdge ToDomain() => new(FromId, ToId, Branch);
    public static ActivityEdgeDocument From(ActivityEdge e) => new() { FromId = e.FromId, ToId = e.ToId, Branch = e.Branch };
}

[BsonIgnoreExtraElements]
public sealed class DatasetDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string Source { get; set; } = "";
    public string Format { get; set; } = "";
    public string Path { get; set; } = "";
    public long Rows { get; set; }
    public DateTime? LastWrite { get; set; }
    public string? DriftNote { get; set; }
    /// <summary>
    /// A zero or negative cadence makes FreshnessAt return Critical, whatever LastWrite holds.
    /// </summary>
    public long CadenceTicks { get; set; }
    public List<SchemaFieldDocument> Schema { get; set; } = [];

    /// <summary>
    /// Freshness is not stored; it is worked out from the caller's clock on each read.
    /// </summary>
    public DatasetSummary ToSummary(DateTimeOffset now) =>
        new(Id, Source, Format, Rows, StoredTime.ToUtc(LastWrite), FreshnessAt(now));

    /// <summary>
    /// usedIn comes from the caller, since the dataset document keeps no list of the pipelines that
    /// use it.
    /// </summary>
    public DatasetDetail ToDetail(IReadOnlyList<string> usedIn) => new(
        Id, Source, Format, Path, Rows, StoredTime.ToUtc(LastWrite), usedIn,
        [.. Schema.Select(f => f.ToDomain())], DriftNote);

    /// <summary>
    /// Freshness judged against the dataset's declared cadence (in CadenceTicks):
    /// within the cadence is fresh, within two cadences is ageing, beyond is critical (stale).
    /// A dataset never written or without a cadence counts as critical.
    /// </summary>
    public Freshness FreshnessAt(DateTimeOffset now)
    {
        if (LastWrite is not { } written || CadenceTicks <= 0) return Freshness.Critical;
        // If the last write is later than now, age is negative, which is below any positive
        // cadence and so counts as Fresh.
        var age = now - StoredTime.ToUtc(written);
        var cadence = TimeSpan.FromTicks(CadenceTicks);
        // Boundaries are inclusive: with a 1-hour cadence, 60 minutes is Fresh, 2 hours is Ageing,
        // 2 hours and 1 tick is Critical.
        return age <= cadence ? Freshness.Fresh
            : age <= cadence + cadence ? Freshness.Ageing
            : Freshness.Critical;
    }
}

[BsonIgnoreExtraElements]
public sealed class SchemaFieldDocument
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public bool Nullable { get; set; }
    /// <summary>
    /// Depth is stored on each field rather than worked out from nesting, and From copies it as
    /// given.
    /// </summary>
    public int Depth { get; set; }
    public List<SchemaFieldDocument> Children { get; set; } = [];

    public SchemaField ToDomain() => new(Name, Type, Nullable, Depth, [.. Children.Select(c => c.ToDomain())]);
    public static SchemaFieldDocument From(SchemaField f) => new()
    { Name = f.Name, Type = f.Type, Nullable = f.Nullable, Depth = f.Depth, Children = f.Children.Select(From).ToList() };
}

[BsonIgnoreExtraElements]
public sealed class LinkedServiceDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Endpoint { get; set; } = "";
    public string AuthMethod { get; set; } = "";
    /// <summary>
    /// A new service reads as Untested until Health is written.
    /// </summary>
    public string Health { get; set; } = nameof(ServiceHealth.Untested);
    public DateTime? LastTested { get; set; }
    /// <summary>
    /// The reason appears only in the detail view, not in the summary.
    /// </summary>
    public string? UnreachableReason { get; set; }

    public LinkedServiceSummary ToSummary() => new(
        Id, Kind, Endpoint, AuthMethod, Enum.Parse<ServiceHealth>(Health), StoredTime.ToUtc(LastTested));

    /// <summary>
    /// usedBy is supplied by the caller; this document stores no back-references.
    /// </summary>
    public LinkedServiceDetail ToDetail(IReadOnlyList<string> usedBy) => new(
        Id, Kind, Endpoint, AuthMethod, Enum.Parse<ServiceHealth>(Health), StoredTime.ToUtc(LastTested),
        UnreachableReason, usedBy);
}

[BsonIgnoreExtraElements]
public sealed class TriggerDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string Kind { get; set; } = nameof(TriggerKind.Schedule);
    public string Recurrence { get; set; } = "";
    public List<string> Pipelines { get; set; } = [];
    public bool Enabled { get; set; }
    public DateTime? LastFire { get; set; }

    /// <summary>
    /// The next fire time is worked out only for enabled triggers; a disabled one gets null.
    /// </summary>
    public TriggerSummary ToSummary(DateTimeOffset now) => new(
        Id, Enum.Parse<TriggerKind>(Kind), Recurrence, Enabled, [.. Pipelines],
        Enabled ? TriggerSchedule.NextFire(Enum.Parse<TriggerKind>(Kind), Recurrence, now) : null,
        StoredTime.ToUtc(LastFire));

    /// <summary>
    /// Disabled triggers get an empty array and TriggerSchedule.Upcoming is not called.
    /// </summary>
    public TriggerDetail ToDetail(DateTimeOffset now) => new(
        Id, Enum.Parse<TriggerKind>(Kind), Recurrence, Enabled, [.. Pipelines],
        Enabled ? TriggerSchedule.Upcoming(Enum.Parse<TriggerKind>(Kind), Recurrence, now, 3) : Array.Empty<DateTimeOffset>(),
        StoredTime.ToUtc(LastFire));

    /// <summary>
    /// LastFire is not copied from the summary, so a document built here has a null LastFire.
    /// </summary>
    public static TriggerDocument From(TriggerSummary t) => new()
    {
        Id = t.Id, Kind = t.Kind.ToString(), Recurrence = t.Recurrence, Enabled = t.Enabled,
        Pipelines = [.. t.Pipelines]
    };
}

[BsonIgnoreExtraElements]
public sealed class AlertDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string Severity { get; set; } = nameof(AlertSeverity.Warning);
    public string Title { get; set; } = "";
    public string Why { get; set; } = "";
    public string Target { get; set; } = "";
    public DateTime Raised { get; set; }
    public bool Acknowledged { get; set; }
    /// <summary>
    /// Acknowledged and Cleared are separate flags, copied both ways without any link between them.
    /// </summary>
    public bool Cleared { get; set; }

    public Alert ToDomain() => new(Id, Enum.Parse<AlertSeverity>(Severity), Title, Why, Target,
        StoredTime.ToUtc(Raised), Acknowledged, Cleared);

    public static AlertDocument From(Alert a) => new()
    {
        Id = a.Id, Severity = a.Severity.ToString(), Title = a.Title, Why = a.Why, Target = a.Target,
        Raised = StoredTime.Store(a.Raised), Acknowledged = a.Acknowledged, Cleared = a.Cleared
    };
}
