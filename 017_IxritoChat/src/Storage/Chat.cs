using System;

namespace Ixrito.Chat.Storage;

public sealed record RagHit(string Title, string Source, string Text, double Score);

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
