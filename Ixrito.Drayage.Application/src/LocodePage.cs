namespace Ixrito.Drayage.Application;

/// <summary>
/// A page of the directory together with how large the whole result is.
/// </summary>
public sealed record LocodePage(IReadOnlyList<LocodeEntry> Entries, long Total)
{
    /// <summary>
    /// What an empty search resolves to: nothing to show, nothing cut off.
    /// </summary>
    public static LocodePage Empty { get; } = new(System.Array.Empty<LocodeEntry>(), 0);
}
