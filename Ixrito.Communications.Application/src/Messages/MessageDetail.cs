namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// The diagnostic view of one message — what the log entry holds plus what
/// was attempted.
/// </summary>
/// <param name="Attempts">Every send tried.</param>
public sealed record MessageDetail(Message Message, IReadOnlyList<Attempt> Attempts)
{
    /// <summary>Whether the message can be resent, and the refusal when
    /// not.</summary>
    public (bool Allowed, string? Reason) ResendState => (Message.ResendRefusal is null, Message.ResendRefusal);

    /// <summary>What keeps it from sending — a suppressed recipient, a failed
    /// send, no channel configured; null otherwise.</summary>
    public string? StateNote => Message.State switch
    {
        MessageState.Bounced => "Address suppressed by the bounce",
        MessageState.Failed => "A failed send is retried with Resend",
        MessageState.Queued when Message.ChannelId.Length == 0 =>
            "No channel is configured; add one under Communications › Channels",
        _ => null,
    };

    /// <summary>The lines of the panel: the dispatch's essentials first,
    /// then one per resend, oldest first.</summary>
    public IReadOnlyList<(string Label, string Value)> Facts =>
    [
        .. Basics,
        .. Message.Resends.Select(r =>
            (Label: "Resent", Value: $"{r.At.ToLocalTime():yyyy-MM-dd HH:mm:ss} · by {r.By}")),
    ];

    /// <summary>
    /// Fixed order; Facts puts these before any resend lines. Blank or null values show a
    /// placeholder instead: an empty channel id and a still-queued latency show "—", and a null
    /// return path shows the shared inbox. Times are local, and latency is whole milliseconds, so a
    /// 1.5 s send reads "1,500 ms" under a culture that groups with commas.
    /// </summary>
    private IReadOnlyList<(string Label, string Value)> Basics =>
    [
        ("Message", Message.Id),
        ("Module", Message.Module),
        ("Recipient", Message.To.ToString()),
        ("Channel", Message.ChannelId.Length == 0 ? "—" : Message.ChannelId),
        ("Accepted", Message.AcceptedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")),
        ("Latency", Message.Latency is { } l ? $"{l.TotalMilliseconds:N0} ms" : "—"),
        ("Attempts", $"{Message.Attempts:N0}"),
        ("Return path", Message.ReturnPathTag ?? "(shared inbox)"),
    ];
}
