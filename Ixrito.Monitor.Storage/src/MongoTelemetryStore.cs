/*
 * Defines the Mongo shapes for single fault occurrences and for per-fingerprint fault groups, with
 * conversions to and from the domain Fault and FaultGroup. Times are written as UtcDateTime and
 * marked as UTC again on read. Levels are stored as enum names and parsed back. The group document
 * also carries the alert fields, LastAlertedAt and AlertClaimedUntil, that MongoAlertHistory
 * changes through conditional updates.
 */
using System.Linq.Expressions;
using MongoDB.Driver;

namespace Ixrito.Monitor.Storage;

using System.Text.Json;
using Ixrito.Monitor.Application;
using Ixrito.Persistence;
using global::MongoDB.Bson.Serialization.Attributes;
using global::MongoDB.Driver;

/// <summary>
/// One fault occurrence as stored in Mongo.
/// </summary>
[BsonIgnoreExtraElements]
public sealed class FaultDocument
{
    [BsonId]
    public string Id { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string App { get; set; } = "";
    public string Module { get; set; } = "";
    public string? Surface { get; set; }
    public string Level { get; set; } = "Error";
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public string? StackTrace { get; set; }
    public DateTime At { get; set; }
    public string? Version { get; set; }
    public Dictionary<string, string> Context { get; set; } = [];

    /// <summary>
    /// SpecifyKind marks the stored time as UTC so the DateTimeOffset gets a zero offset rather
    /// than one taken from the DateTime's kind.
    /// </summary>
    public Fault ToDomain() => new(
        Id, new FaultOrigin(App, Module, Surface), Enum.Parse<FaultLevel>(Level),
        Type, Message, StackTrace, new DateTimeOffset(DateTime.SpecifyKind(At, DateTimeKind.Utc)))
    {
        Version = Version, Context = Context
    };

    /// <summary>
    /// Context is copied into a new dictionary, so later changes to the fault's context do not
    /// alter this document.
    /// </summary>
    public static FaultDocument From(Fault f) => new()
    {
        Id = f.Id, Fingerprint = f.Fingerprint, App = f.Origin.App, Module = f.Origin.Module, Surface = f.Origin.Surface,
        Level = f.Level.ToString(), Type = f.Type, Message = f.Message, StackTrace = f.StackTrace,
        At = f.At.UtcDateTime, Version = f.Version, Context = new(f.Context)
    };
}

[BsonIgnoreExtraElements]
public sealed class FaultGroupDocument
{
    /// <summary>
    /// The fingerprint is the document id, so each fingerprint has exactly one group document, and
    /// MongoAlertHistory's lookups by fingerprint hit at most one document.
    /// </summary>
    [BsonId]
    public string Fingerprint { get; set; } = "";
    public string App { get; set; } = "";
    public string Module { get; set; } = "";
    public string? Surface { get; set; }
    public string Level { get; set; } = "Error";
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public long Count { get; set; }
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    public bool Acknowledged { get; set; }
    public bool Resolved { get; set; }
    public DateTime? AcknowledgedAt { get; set; }
    public string? AcknowledgedBy { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public string? ResolvedBy { get; set; }
    public DateTime? LastAlertedAt { get; set; }

    // Only present while an alert is being delivered; a null claim is not
    // written, so a released claim leaves no field behind.
    [BsonIgnoreIfNull]
    public DateTime? AlertClaimedUntil { get; set; }

    public FaultGroup ToDomain() => new(
        Fingerprint, new FaultOrigin(App, Module, Surface), Enum.Parse<FaultLevel>(Level), Type, Message,
        (int)Count, new DateTimeOffset(DateTime.SpecifyKind(FirstSeen, DateTimeKind.Utc)),
        new DateTimeOffset(DateTime.SpecifyKind(LastSeen, DateTimeKind.Utc)))
    {
        Acknowledged = Acknowledged,
        Resolved = Resolved,
        Acknowledgement = Stamp(Acknowledged, AcknowledgedAt, AcknowledgedBy),
        Resolution = Stamp(Resolved, ResolvedAt, ResolvedBy)
    };

    /// <summary>
    /// A stamp is built only when the flag is set, a time is present and the actor name is
    /// non-empty; for example, Resolved true with ResolvedBy null or "" gives a null Resolution.
    /// </summary>
    internal static FaultStamp? Stamp(bool on, DateTime? at, string? by)
        => on && at is { } stamped && !String.IsNullOrEmpty(by)
            ? new(new DateTimeOffset(DateTime.SpecifyKind(stamped, DateTimeKind.Utc)), by)
            : null;
}
