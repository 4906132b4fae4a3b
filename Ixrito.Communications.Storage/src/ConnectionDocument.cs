namespace Ixrito.Communications.Storage;

using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Messages;
using Ixrito.Persistence;

using MongoDB.Bson.Serialization.Attributes;

[BsonIgnoreExtraElements]
public sealed class ConnectionDocument
{
    [BsonId]
    public string ChannelId { get; set; } = "";

    public string OutHost { get; set; } = "";

    public int OutPort { get; set; }

    public string OutEncryption { get; set; } = "StartTls";

    public string OutUser { get; set; } = "";

    public string OutSecretRef { get; set; } = "";

    public string? OutSecretHint { get; set; }

    public DateTime? OutSecretHintSetAt { get; set; }

    public string OutAuthMechanism { get; set; } = "";

    public string OutEnvelopeFrom { get; set; } = "";

    public int OutMaxConnections { get; set; }

    public int OutRatePerMinute { get; set; }

    public bool OutRequireTls { get; set; }

    public string InProtocol { get; set; } = "Imap";

    public string InHost { get; set; } = "";

    public int InPort { get; set; }

    public string InEncryption { get; set; } = "SslOnConnect";

    public string InMailbox { get; set; } = "";

    public string InSecretRef { get; set; } = "";

    public string InFolder { get; set; } = "";

    public string? InSecretHint { get; set; }

    public DateTime? InSecretHintSetAt { get; set; }

    /// <summary>
    /// Whole seconds; From truncates the poll interval, so 90.7 seconds is stored as 90.
    /// </summary>
    public int InPollSeconds { get; set; }

    public string InAfterFetch { get; set; } = "MarkRead";

    public List<RoutingDocument> Routing { get; set; } = [];

    public ChannelConnection ToDomain()
    {
        var channelId = this.ChannelId;
        // Enum.Parse is case-sensitive and throws ArgumentException on a name that is not defined,
        // so a renamed or hand-edited value stops the connection from loading.
        var outbound = new Outbound(this.OutHost, this.OutPort,
            Enum.Parse<Encryption>(this.OutEncryption), this.OutUser,
            new SecretRef(this.OutSecretRef), this.OutAuthMechanism, this.OutEnvelopeFrom,
            this.OutMaxConnections, this.OutRatePerMinute, this.OutRequireTls)
        {
            SecretHint = Hint(this.OutSecretHint, this.OutSecretHintSetAt)
        };
        var inbound = new Inbound(Enum.Parse<InboundProtocol>(this.InProtocol), this.InHost,
            this.InPort, Enum.Parse<Encryption>(this.InEncryption), this.InMailbox,
            new SecretRef(this.InSecretRef), this.InFolder,
            TimeSpan.FromSeconds(this.InPollSeconds), Enum.Parse<AfterFetch>(this.InAfterFetch))
        {
            SecretHint = Hint(this.InSecretHint, this.InSecretHintSetAt)
        };

        // Routing rules are rebuilt in stored list order; each keeps its own Order value.
        return new ChannelConnection(channelId, outbound, inbound,
            [.. this.Routing.Select(r => r.ToDomain())]);
    }

    public static ConnectionDocument From(ChannelConnection c) => new()
    {
        ChannelId = c.ChannelId,
        OutHost = c.Out.Host,
        OutPort = c.Out.Port,
        OutEncryption = c.Out.Encryption.ToString(),
        OutUser = c.Out.User,
        OutSecretRef = c.Out.Secret.Key,
        OutSecretHint = c.Out.SecretHint?.LastFour,
        OutSecretHintSetAt = c.Out.SecretHint?.SetAt.UtcDateTime,
        OutAuthMechanism = c.Out.AuthMechanism,
        OutEnvelopeFrom = c.Out.EnvelopeFrom,
        OutMaxConnections = c.Out.MaxConnections,
        OutRatePerMinute = c.Out.RatePerMinute,
        OutRequireTls = c.Out.RequireTls,
        InProtocol = c.In.Protocol.ToString(),
        InHost = c.In.Host,
        InPort = c.In.Port,
        InEncryption = c.In.Encryption.ToString(),
        InMailbox = c.In.Mailbox,
        InSecretRef = c.In.Secret.Key,
        InFolder = c.In.Folder,
        InSecretHint = c.In.SecretHint?.LastFour,
        InSecretHintSetAt = c.In.SecretHint?.SetAt.UtcDateTime,
        InPollSeconds = (int)c.In.Poll.TotalSeconds,
        InAfterFetch = c.In.AfterFetch.ToString(),
        Routing = [.. c.Routing.Select(RoutingDocument.From)]
    };

    /// <summary>
    /// A hint exists only when its set time is stored: with no time it is dropped, even if the last
    /// four remain. The kind is forced to Utc so the DateTimeOffset gets a zero offset instead of
    /// the machine's local one.
    /// </summary>
    private static SecretHint? Hint(string? lastFour, DateTime? setAt)
        => setAt is null
            ? null
            : new SecretHint(lastFour,
                new DateTimeOffset(DateTime.SpecifyKind(setAt.Value, DateTimeKind.Utc)));
}

[BsonIgnoreExtraElements]
public sealed class RoutingDocument
{
    public string Tag { get; set; } = "";

    public string Module { get; set; } = "";

    public int Order { get; set; }

    public RoutingRule ToDomain() => new(this.Tag, this.Module, this.Order);

    public static RoutingDocument From(RoutingRule r) => new()
    {
        Tag = r.Tag,
        Module = r.Module,
        Order = r.Order
    };
}
