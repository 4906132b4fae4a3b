namespace Ixrito.Communications.Application.Channels;

/// <summary>
/// The outcome of the last connect-test (§5.3). Neither a verdict nor the log is secret, so both
/// ride the same cache entry.
/// </summary>
public sealed record ConnectionTestResult(
    bool Passed,
    DateTimeOffset At,
    IReadOnlyList<string> Lines,
    string? Error)
{
    /// <summary>
    /// <b>Banner</b> / <b>Pill</b> / the email channel tab's <b>Verdict</b> <b>DetailField</b>.
    /// Rendered as a word because a verdict's whole job is to be a verdict. <i>(UX § email
    /// channel tab.)</i></summary>
    public string Verdict => Passed ? "Passed" : "Failed";
}
