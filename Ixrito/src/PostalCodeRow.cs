namespace Ixrito;

/// <summary>
/// One ZIP-5 row. <paramref name="Code"/> is the 5-digit ZIP. <see cref="HeldBy"/> names the holder when known;
/// <see cref="Holders"/> carries the current holder(s) when they are listed one by one.
/// </summary>
public sealed record PostalCodeRow(
    string State,
    string City,
    string Code,
    string? HeldBy = null)
{
    public string? County { get; init; }

    public string? HeldSince { get; init; }

    /// <summary>
    /// When set, even as an empty list, this takes precedence over HeldBy in AllHolders, so HeldBy
    /// is then ignored.
    /// </summary>
    public IReadOnlyList<string>? Holders { get; init; }

    /// <summary><see cref="Holders"/> when carried, otherwise <see cref="HeldBy"/> as the single holder, or empty.</summary>
    public IReadOnlyList<string> AllHolders =>
        Holders ?? (HeldBy is { Length: > 0 } ? [HeldBy] : []);
}
