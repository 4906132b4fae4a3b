namespace Ixrito.Drayage.Application;

/// <summary>The size of a list of places with its composition: how many of
/// those places are seaports, rail terminals, or inland depots.</summary>
public sealed record PlaceTally(int InList, int Seaports, int Rail, int Depots)
{
    /// <summary>Summarises <paramref name="places"/> as their list tally. The
    /// composition counts are of exactly the places passed, so a consumer
    /// summarising its in-list set alone gets the in-list composition.
    /// Duplicate entries in the sequence count independently.</summary>
    /// <param name="places">The places to summarise; not null.</param>
    /// <returns>The size and composition of <paramref name="places"/>.</returns>
    public static PlaceTally Of(IReadOnlyCollection<Place> places)
    {
        ArgumentNullException.ThrowIfNull(places);

        // InList counts every place, so if PlaceKind has other values the three kind counts can
        // sum to less than it. Each kind count enumerates the collection again, making three more
        // passes.
        return new PlaceTally(
            InList: places.Count,
            Seaports: places.Count(p => p.Kind == PlaceKind.Seaport),
            Rail: places.Count(p => p.Kind == PlaceKind.RailTerminal),
            Depots: places.Count(p => p.Kind == PlaceKind.InlandDepot));
    }
}
