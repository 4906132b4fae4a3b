using Ixrito.Communications.Application.Messages;
using Ixrito.Persistence;
using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Communications.Storage;

/// <summary>A processed inbound reply as stored in MongoDB, keyed by <see cref="Id"/>.</summary>
[BsonIgnoreExtraElements]
public sealed class ReplyDocument
{
    [BsonId] public string Id { get; set; } = "";
    public string Module { get; set; } = "";
    public string? InReplyTo { get; set; }    // the outgoing message this answered, when known
    public string Sender { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// Written through StoredTime.Store and read back through StoredTime.ToUtc, so the two
    /// conversions must stay paired.
    /// </summary>
    public DateTime At { get; set; }

    public Reply ToDomain() => new(
        Id, Module, InReplyTo, Sender, Subject, Body, StoredTime.ToUtc(At));

    public static ReplyDocument From(Reply r) => new()
    {
        Id = r.Id,
        Module = r.Module,
        InReplyTo = r.InReplyTo,
        Sender = r.From,
        Subject = r.Subject,
        Body = r.Body,
        At = StoredTime.Store(r.At),
    };
}

/// <summary>The editable preference document — one MongoDB document, defaults filled by serialization.</summary>
[BsonIgnoreExtraElements]
public sealed class SettingsDocument
{
    /// <summary>
    /// The id is fixed, so all settings live in one document.
    /// </summary>
    [BsonId] public string Id { get; set; } = "settings";

    public int MaxAttempts { get; set; } = 3;
    /// <summary>
    /// Defaults to 300 seconds, five minutes between retries.
    /// </summary>
    public int RetryAfterSeconds { get; set; } = 300;
    public int RatePerMinute { get; set; } = 120;
    public bool Deduplicate { get; set; } = true;
    public bool SignWithDkim { get; set; } = true;

    public bool Sandbox { get; set; }
    /// <summary>Daily-summary mail on/off.</summary>
    public bool DailyDigest { get; set; }
    public bool HardFailOnFirstBounce { get; set; }
    public string? QuietFrom { get; set; }   // "HH:mm"
    public string? QuietTo { get; set; }

    /// <summary>
    /// TimeOnly.Parse throws on a stored time it cannot read, so a malformed QuietFrom or QuietTo
    /// makes the whole conversion throw.
    /// </summary>
    public CommunicationsSettings ToDomain() => new()
    {
        MaxAttempts = MaxAttempts,
        RetryAfter = TimeSpan.FromSeconds(RetryAfterSeconds),
        RatePerMinute = RatePerMinute,
        Deduplicate = Deduplicate,
        SignWithDkim = SignWithDkim,
        Sandbox = Sandbox,
        DailyDigest = DailyDigest,
        HardFailOnFirstBounce = HardFailOnFirstBounce,
        Quiet = QuietFrom is not null && QuietTo is not null
            ? new QuietHours(TimeOnly.Parse(QuietFrom), TimeOnly.Parse(QuietTo)) : null,
    };

    /// <summary>
    /// The seconds cast truncates, so a RetryAfter of 90.7 seconds is stored as 90. When Quiet is
    /// null, both quiet times are written as null.
    /// </summary>
    public static SettingsDocument From(CommunicationsSettings s) => new()
    {
        MaxAttempts = s.MaxAttempts,
        RetryAfterSeconds = (int)s.RetryAfter.TotalSeconds,
        RatePerMinute = s.RatePerMinute,
        Deduplicate = s.Deduplicate,
        SignWithDkim = s.SignWithDkim,
        Sandbox = s.Sandbox,
        DailyDigest = s.DailyDigest,
        HardFailOnFirstBounce = s.HardFailOnFirstBounce,
        QuietFrom = s.Quiet?.From.ToString("HH:mm"),
        QuietTo = s.Quiet?.To.ToString("HH:mm"),
    };
}
