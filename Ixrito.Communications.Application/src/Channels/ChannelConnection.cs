using System;
using System.Collections.Generic;
using Ixrito.Communications.Application.Messages;

namespace Ixrito.Communications.Application.Channels;

/// <summary>Outbound connection settings of a channel.</summary>
public sealed record Outbound(string Host, int Port, Encryption Encryption, string User, SecretRef Secret, string AuthMechanism, string EnvelopeFrom, int MaxConnections, int RatePerMinute, bool RequireTls)
{
    /// <summary>The last characters of the password, for the UI — never the password itself.</summary>
    public SecretHint? SecretHint { get; init; }
}

/// <summary>
/// Inbound mailbox polling settings. A zero or negative Poll turns polling off, because Polls
/// requires a strictly positive interval.
/// </summary>
public sealed record Inbound(InboundProtocol Protocol, string Host, int Port, Encryption Encryption, string? Mailbox, SecretRef Secret, string Folder, TimeSpan Poll, AfterFetch AfterFetch)
{
    /// <summary>The last characters of the password, for the UI — never the password itself.</summary>
    public SecretHint? SecretHint { get; init; }

    /// <summary>Whether this connection is polled for mail (has a positive poll interval).</summary>
    public bool Polls => Poll > TimeSpan.Zero;
}

/// <summary>
/// Out and In are each nullable, so a channel may carry only outbound or only inbound settings.
/// </summary>
public sealed record ChannelConnection(string ChannelId, Outbound? Out, Inbound? In, IReadOnlyList<RoutingRule> Routing);

/// <summary>Outcome of a single transport attempt (SMTP command / IMAP operation).</summary>
public sealed record TransportResult(MessageState Outcome, string? Response)
{
    /// <summary>
    /// These factories always take a response string; only the constructor allows a null Response.
    /// </summary>
    public static TransportResult Delivered(string response) => new(MessageState.Delivered, response);
    public static TransportResult Bounced(string response) => new(MessageState.Bounced, response);
    public static TransportResult Failed(string response) => new(MessageState.Failed, response);
}
