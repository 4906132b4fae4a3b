/*
 * Builds the worker's send interval, mailbox poll interval and batch size from environment
 * variables, using defaults when a value is absent or out of range.
 */
namespace Ixrito.Communications.Application.Worker;

public sealed record CommunicationsWorkerOptions(TimeSpan SendEvery, TimeSpan PollEvery, int Batch)
{
    public const string SendEveryVar = "IXRITO_COMMS_SEND_SECONDS";
    public const string PollEveryVar = "IXRITO_COMMS_POLL_SECONDS";
    public const string BatchVar = "IXRITO_COMMS_BATCH";

    public static CommunicationsWorkerOptions FromEnvironment() => new(
        Seconds(SendEveryVar, 30), Seconds(PollEveryVar, 120), Count(BatchVar, 50));

    internal static TimeSpan Seconds(string variable, int fallback)
    {
        // Zero is accepted here, so a poll value of 0 switches off mailbox reading; negative or
        // unparsable text gives the fallback.
        return int.TryParse(Environment.GetEnvironmentVariable(variable), out var s) && s >= 0
            ? TimeSpan.FromSeconds(s)
            : TimeSpan.FromSeconds(fallback);
    }

    internal static int Count(string variable, int fallback)
    {
        // Zero or negatives fall back, so "0" yields a batch of 50.
        return int.TryParse(Environment.GetEnvironmentVariable(variable), out var c) && c > 0 ? c : fallback;
    }

    // Reading the mailbox is optional; a poll interval of zero turns it off.
    public bool PollsInbound => PollEvery > TimeSpan.Zero;
}
