/*
 * Maps messages, their resend history, send policy and delivery attempts to MongoDB documents and
 * back. MessageDocument embeds a PolicyDocument and a list of ResendDocuments, and flattens the
 * recipient into Address and RecipientName. Times pass through StoredTime on the way in and out,
 * and enum states are kept as their names. Attempts are separate documents keyed by message id and
 * attempt number.
 */
namespace Ixrito.Communications.Storage;

using Ixrito.Communications.Application.Messages;
using Ixrito.Persistence;

using MongoDB.Bson.Serialization.Attributes;

[BsonIgnoreExtraElements]
public sealed class MessageDocument
{
    [BsonId]
    public string Id { get; set; } = "";

    public string Module { get; set; } = "";

    public string Address { get; set; } = "";

    public string Subject { get; set; } = "";

    public string Body { get; set; } = "";

    public string ChannelId { get; set; } = "";

    public string State { get; set; } = "Queued";

    public string? RecipientName { get; set; }

    public DateTime AcceptedAt { get; set; }

    public DateTime? ResolvedAt { get; set; }

    public int Attempts { get; set; }

    public string? LastResponse { get; set; }

    public string? ReturnPathTag { get; set; }

    public int RetryBase { get; set; }

    public List<ResendDocument> Resends { get; set; } = [];

    public PolicyDocument Policy { get; set; } = new();

    public Message ToDomain()
    {
        // The constructor takes the fields every message carries; the rest are set afterwards
        // through the initializer, with an empty stored resend list mapped straight to an empty
        // collection.
        var message = new Message(this.Id, this.Module, new Recipient(this.Address, this.RecipientName),
            this.Subject, this.Body, this.ChannelId,
            Enum.Parse<MessageState>(this.State), StoredTime.ToUtc(this.AcceptedAt),
            this.Policy.ToDomain())
        {
            ReturnPathTag = this.ReturnPathTag,
            ResolvedAt = StoredTime.ToUtc(this.ResolvedAt),
            Attempts = this.Attempts,
            LastResponse = this.LastResponse,
            RetryBase = this.RetryBase,
            Resends = this.Resends.Count == 0
                ? []
                : [.. this.Resends.Select(r => r.ToDomain())]
        };
        return message;
    }

    public static MessageDocument From(Message m) => new()
    {
        Id = m.Id,
        Module = m.Module,
        Address = m.To.Address,
        RecipientName = m.To.Name,
        Subject = m.Subject,
        Body = m.Body,
        ChannelId = m.ChannelId,
        State = m.State.ToString(),
        AcceptedAt = StoredTime.Store(m.AcceptedAt),
        ResolvedAt = StoredTime.Store(m.ResolvedAt),
        Attempts = m.Attempts,
        LastResponse = m.LastResponse,
        ReturnPathTag = m.ReturnPathTag,
        Policy = PolicyDocument.From(m.Policy),
        RetryBase = m.RetryBase,
        Resends = [.. m.Resends.Select(ResendDocument.From)]
    };
}

public sealed class ResendDocument
{
    public string By { get; set; } = "";

    public DateTime At { get; set; }

    public Resend ToDomain() => new(StoredTime.ToUtc(this.At), this.By);

    public static ResendDocument From(Resend r) => new() { At = StoredTime.Store(r.At), By = r.By };
}

[BsonIgnoreExtraElements]
public sealed class PolicyDocument
{
    /// <summary>
    /// These initial values apply to policy subdocuments that lack the field, e.g. a stored policy
    /// without MaxAttempts reads back with 3 attempts.
    /// </summary>
    public int MaxAttempts { get; set; } = 3;

    public int RetryAfterSeconds { get; set; } = 300;

    public bool Deduplicate { get; set; } = true;

    public bool SignWithDkim { get; set; } = true;

    public bool Sandbox { get; set; }

    public string? QuietFrom { get; set; }

    public string? QuietTo { get; set; }

    /// <summary>
    /// Quiet hours come back only when both ends are stored; with either one missing the policy has
    /// none.
    /// </summary>
    public SendPolicy ToDomain() => new(this.MaxAttempts, TimeSpan.FromSeconds(this.RetryAfterSeconds),
        this.Deduplicate, this.SignWithDkim, this.Sandbox,
        this.QuietFrom is not null && this.QuietTo is not null
            ? new QuietHours(TimeOnly.Parse(this.QuietFrom), TimeOnly.Parse(this.QuietTo))
            : null);

    /// <summary>
    /// Quiet times are written as HH:mm, so seconds are dropped: 22:30:45 is stored as 22:30.
    /// RetryAfter is truncated to whole seconds, 90.5 s becoming 90.
    /// </summary>
    public static PolicyDocument From(SendPolicy p) => new()
    {
        MaxAttempts = p.MaxAttempts,
        RetryAfterSeconds = (int)p.RetryAfter.TotalSeconds,
        Deduplicate = p.DeduplicateWithinWindow,
        SignWithDkim = p.SignWithDkim,
        Sandbox = p.Sandbox,
        QuietFrom = p.Quiet?.From.ToString("HH:mm"),
        QuietTo = p.Quiet?.To.ToString("HH:mm")
    };
}

[BsonIgnoreExtraElements]
public sealed class AttemptDocument
{
    [BsonId]
    public string Id { get; set; } = "";

    public string MessageId { get; set; } = "";

    public int Number { get; set; }

    public DateTime At { get; set; }

    public string Outcome { get; set; } = "";

    public string? Response { get; set; }

    public int LatencyMs { get; set; }

    public Attempt ToDomain() => new(this.MessageId, this.Number, StoredTime.ToUtc(this.At),
        Enum.Parse<MessageState>(this.Outcome), this.Response,
        TimeSpan.FromMilliseconds(this.LatencyMs));

    /// <summary>
    /// The id joins message id and attempt number, e.g. m1 and 2 give m1:2, so each attempt number
    /// maps to one document per message. Latency is truncated to whole milliseconds.
    /// </summary>
    public static AttemptDocument From(Attempt a) => new()
    {
        Id = $"{a.MessageId}:{a.Number}",
        MessageId = a.MessageId,
        Number = a.Number,
        At = StoredTime.Store(a.At),
        Outcome = a.Outcome.ToString(),
        Response = a.Response,
        LatencyMs = (int)a.Latency.TotalMilliseconds
    };
}
