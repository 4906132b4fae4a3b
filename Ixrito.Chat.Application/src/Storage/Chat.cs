using System;

namespace Ixrito.Chat.Storage;

public sealed record RagHit(string Title, string Source, string Text, double Score)
{
    /// <summary>How a passage is cited: its title and where it came from.</summary>
    public string Citation => $"{Title} [{Source}]";
}

public sealed record RunnerData(string Id, string DisplayName, string BaseUrl)
{
    public const string LocalId = "local";
    /// <summary>
    /// Not positional but still part of record equality; unset means DateTime.MinValue.
    /// </summary>
    public DateTime UpdatedUtc { get; init; }
    public static RunnerData Local(string baseUrl, DateTime nowUtc) =>
        new(LocalId, "This Mac", baseUrl) { UpdatedUtc = nowUtc };
}
