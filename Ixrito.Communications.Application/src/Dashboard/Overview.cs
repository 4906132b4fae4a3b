using Ixrito.Communications.Application.Messages;

namespace Ixrito.Communications.Application.Dashboard;

/// <summary>
/// One headline number. It describes itself rather than being drawn: the host's Razor
/// view decides how these become cards, and a command-line host simply ignores them.
/// </summary>
/// <param name="Label">What the number is — "Accepted".</param>
/// <param name="Value">That number formatted, ready to embed.</param>
/// <param name="Series">
/// A coarse trend line behind the number, if there is one. Empty means the module has
/// no time view of this figure, which is not the same as a series of zeroes.
/// </param>
public sealed record Counter(string Label, string Value, IReadOnlyList<double> Series)
{
    /// <summary>
    /// Whether there is any point behind the number at all; without one the view
    /// leaves out the decoration.
    /// </summary>
    public bool HasSeries => Series.Count > 0;
}

/// <summary>
/// A column of the acceptance chart: the day, and how it split across channels.
/// Channel names are the string id, not an enum — a new provider has to appear here
/// without editing a switch in a view.
/// </summary>
public sealed record AcceptedBucket(
    string Label,
    IReadOnlyList<(string Channel, int Count)> ByChannel)
{
    /// <summary>Everything accepted in the bucket, across channels.</summary>
    public int Total => ByChannel.Sum(channel => channel.Count);
}

/// <summary>
/// Something that wants a person looking at it: a channel that stopped working, a
/// message that ran out of retries, a credit running low. The host decides what makes
/// one of these; the dashboard decides where it sits.
/// </summary>
/// <param name="Title">What is wrong, in a few words.</param>
/// <param name="Detail">Enough context to act on it without opening anything.</param>
/// <param name="Target">
/// Where fixing it happens — a connection id. Empty when the problem is not local to
/// this host.
/// </param>
public sealed record AttentionItem(string Title, string Detail, string Target);

/// <summary>How much one module had accepted, and what share of it bounced.</summary>
public sealed record ModuleUsage(string Module, int Accepted, double BounceRate);

/// <summary>
/// Everything the dashboard's front page is allowed to show, and nothing more.
/// </summary>
public sealed record Overview(
    IReadOnlyList<Counter> Counters,
    IReadOnlyList<AcceptedBucket> Accepted,
    IReadOnlyList<Message> Latest,
    IReadOnlyList<AttentionItem> Attention,
    IReadOnlyList<ModuleUsage> Modules,
    string? RelayRefused)
{
    /// <summary>The overview of a host that has sent nothing yet.</summary>
    public static Overview Empty { get; } = new(
        Counters: Array.Empty<Counter>(),
        Accepted: Array.Empty<AcceptedBucket>(),
        Latest: Array.Empty<Message>(),
        Attention: Array.Empty<AttentionItem>(),
        Modules: Array.Empty<ModuleUsage>(),
        RelayRefused: null);
}
