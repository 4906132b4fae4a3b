namespace Ixrito.Communications.Application.Channels;

/// <summary>
/// The transcript of a connection made to a channel's connection test endpoint:
/// whether it succeeded and the lines of the conversation that took place.
/// </summary>
/// <param name="Ok">Whether the connection was established.</param>
/// <param name="Lines">The lines of the conversation, in the order they were exchanged.</param>
/// <param name="Error">Why the connection failed, or null when it was established.</param>
public sealed record ConnectionTranscript(
    bool Ok,
    IReadOnlyList<string> Lines,
    string? Error = null)
{
    /// <summary>Passed / Failed — from <see cref="Ok"/>, for display.</summary>
    public string Verdict => Ok ? "Passed" : "Failed";
}
