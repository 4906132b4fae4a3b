using System.Collections.Generic;

namespace Ixrito.Drayage;

/// <summary>
/// A populated street slice: buildings and roads.
/// </summary>
public sealed record StreetScene(
    GeoPoint At,
    IReadOnlyList<StreetBuilding> Buildings,
    IReadOnlyList<IReadOnlyList<GeoPoint>> Roads)
{
    /// <summary>
    /// Shared slice at the origin with no buildings or roads, for when nothing is loaded.
    /// </summary>
    public static readonly StreetScene Empty = new(
        new GeoPoint(0, 0),
        System.Array.Empty<StreetBuilding>(),
        System.Array.Empty<IReadOnlyList<GeoPoint>>());
}
