/*
 * Builds the dashboard overview by fetching messages with a Take of 1000 and keeping those
 * accepted at or after a start time derived from the period and the clock's current UTC time. The
 * filtered window feeds the counter cards, per-channel buckets, attention items and per-module
 * usage. The latest list draws on the unfiltered fetch. The static helpers receive the window and
 * start as arguments and share no state.
 */
namespace Ixrito.Communications.Application.Dashboard;

using Ixrito.Communications.Application.Messages;


/// <summary>The operational picture over a <see cref="Period"/>.</summary>
public sealed class OverviewService
{
    private readonly IMessageStore messages;
    private readonly TimeProvider clock;

    /// <summary>How many recent messages are shown.</summary>
    public const int LatestCount = 5;

    /// <summary>A service reading the message store at the clock's now.</summary>
    public OverviewService(IMessageStore messages, TimeProvider clock)
    {
        this.messages = messages;
        this.clock = clock;
    }

    /// <summary>The overview for <paramref name="period"/>, relative to now.</summary>
    public async Task<Overview> LoadAsync(Period period, CancellationToken ct = default)
    {
        // Week gives now minus seven days; see Since for the other periods.
        DateTimeOffset since = Since(period, clock.GetUtcNow());
        IReadOnlyList<Message> all = await messages.ListAsync(
            new MessageQuery(State: null, Module: null, Take: 1000), ct)
            .ConfigureAwait(false);

        // The lower bound is inclusive and there is no upper bound, so messages stamped after now
        // still count.
        List<Message> window = all.Where(m => m.AcceptedAt >= since).ToList();
        int accepted = window.Count;
        int queued = window.Count(m => m.State == MessageState.Queued);
        int bounced = window.Count(m => m.State == MessageState.Bounced);
        int failed = window.Count(m => m.State == MessageState.Failed);

        // Bounce rate is bounced over accepted, so 3 bounced of 40 accepted shows 7.5%, and zero
        // accepted shows a dash instead of dividing by zero. Only Accepted carries series data:
        // twelve two-hour buckets covering the 24 hours after since.
        Counter[] cards =
        [
            new("Accepted", $"{accepted:N0}", Buckets(window, since)),
            new("Queued", $"{queued:N0}", []),
            new("Bounce rate", accepted == 0 ? "—" : $"{100.0 * bounced / accepted:0.0}%", []),
            new("Failed", $"{failed:N0}", []),
        ];

        IReadOnlyList<AcceptedBucket> channels = AcceptedByChannel(window, since);
        // Because this reads all rather than window, latest messages can predate the period.
        IReadOnlyList<Message> latest = all.OrderByDescending(m => m.AcceptedAt).Take(LatestCount).ToArray();
        IReadOnlyList<AttentionItem> attention = Attention(window);
        // Per-module usage is ordered by accepted count, highest first.
        IReadOnlyList<ModuleUsage> modules = window.GroupBy(m => m.Module)
            .Select(g => new ModuleUsage(
                g.Key,
                Accepted: g.Count(),
                BounceRate: g.Count() == 0 ? 0 : 100.0 * g.Count(m => m.State == MessageState.Bounced) / g.Count()))
            .OrderByDescending(m => m.Accepted)
            .ToArray();

        return new Overview(cards, channels, latest, attention, modules, null);
    }

    /// <summary>
    /// Any period other than Day or Week falls through to one calendar month back.
    /// </summary>
    internal static DateTimeOffset Since(Period period, DateTimeOffset now) => period switch
    {
        Period.Day => now.AddDays(-1),
        Period.Week => now.AddDays(-7),
        _ => now.AddMonths(-1),
    };

    internal static IReadOnlyList<AttentionItem> Attention(IReadOnlyList<Message> window)
    {
        // Failed is added before bounced, each only when nonzero, so a clean window yields an
        // empty list.
        List<AttentionItem> items = [];
        int failed = window.Count(m => m.State == MessageState.Failed);
        if (failed > 0)
        {
            items.Add(new AttentionItem($"{failed:N0} failed", "A transport refused these.", "Message log"));
        }

        int bounced = window.Count(m => m.State == MessageState.Bounced);
        if (bounced > 0)
        {
            items.Add(new AttentionItem($"{bounced:N0} bounced", "These addresses are suppressed.", "Directory"));
        }

        return items;
    }

    // twelve two-hour buckets from the start of the window
    private static IReadOnlyList<double> Buckets(IReadOnlyList<Message> window, DateTimeOffset since) =>
        [.. Enumerable.Range(0, 12).Select(i =>
            (double)window.Count(m => m.AcceptedAt >= since.AddHours(i * 2) && m.AcceptedAt < since.AddHours(i * 2 + 2)))];

    // accepted per channel per four-hour bucket
    private static IReadOnlyList<AcceptedBucket> AcceptedByChannel(IReadOnlyList<Message> window, DateTimeOffset since) =>
        [.. Enumerable.Range(0, 6).Select(i =>
        {
            // Bucket i spans [since + 4i hours, since + 4i + 4 hours), so i = 2 covers hours 8 to
            // 12 and the six buckets span 24 hours.
            DateTimeOffset from = since.AddHours(i * 4);
            DateTimeOffset to = since.AddHours((i + 1) * 4);
            List<Message> span = window.Where(m => m.AcceptedAt >= from && m.AcceptedAt < to).ToList();
            string label = from.ToString("HH:mm");
            // Channels with no messages in the span are absent, and an empty span gives empty
            // parts.
            List<(string, int)> parts = span.GroupBy(m => m.ChannelId).Select(g => (g.Key, g.Count())).ToList();
            return new AcceptedBucket(label, parts);
        })];
}
