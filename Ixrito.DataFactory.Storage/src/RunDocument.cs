/*
 * Persists pipeline runs in the runs collection and converts them to and from RunSummary. State is
 * stored as the RunState name and parsed back. Start and end times go through StoredTime. The
 * optional run window is split into two nullable fields and rebuilt only when both are present.
 */
using Ixrito.DataFactory.Application.Monitoring;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.DataFactory.Storage;

/// <summary>A pipeline run, persisted so the monitoring grid survives a restart.</summary>
[BsonIgnoreExtraElements]
public sealed class RunDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string PipelineId { get; set; } = "";
    public string State { get; set; } = nameof(RunState.Running);
    public DateTime Started { get; set; }
    public DateTime? Ended { get; set; }
    public int ActivitiesDone { get; set; }
    public int ActivitiesTotal { get; set; }
    public long RowsMoved { get; set; }
    public string? Error { get; set; }
    public string? StartedBy { get; set; }
    public DateTime? WindowStart { get; set; }
    public DateTime? WindowEnd { get; set; }

    /// <summary>
    /// The window is rebuilt only when both bounds are stored. For example, a start with a null end
    /// gives a null window.
    /// </summary>
    public RunSummary ToDomain() =>
        new(Id, PipelineId, Enum.Parse<RunState>(State),
            Ixrito.Persistence.StoredTime.ToUtc(Started), Ixrito.Persistence.StoredTime.ToUtc(Ended),
            ActivitiesDone, ActivitiesTotal, RowsMoved, Error, StartedBy ?? "Manual",
            WindowStart is { } ws && WindowEnd is { } we
                ? new RunWindow(Ixrito.Persistence.StoredTime.ToUtc(ws), Ixrito.Persistence.StoredTime.ToUtc(we))
                : null);

    /// <summary>
    /// A null window leaves both bound fields null. The bounds themselves are stored as their UTC
    /// DateTime values.
    /// </summary>
    public static RunDocument From(RunSummary r) => new()
    {
        Id = r.Id, PipelineId = r.PipelineId, State = r.State.ToString(), Started = Ixrito.Persistence.StoredTime.Store(r.Started),
        Ended = Ixrito.Persistence.StoredTime.Store(r.Ended), ActivitiesDone = r.ActivitiesDone, ActivitiesTotal = r.ActivitiesTotal,
        RowsMoved = r.RowsMoved, Error = r.Error, StartedBy = r.StartedBy,
        WindowStart = r.Window?.Start.UtcDateTime, WindowEnd = r.Window?.End.UtcDateTime,
    };
}
