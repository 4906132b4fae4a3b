namespace Ixrito.Drayage.Application;

/// <summary>One row of the place catalogue: the place together with whether
/// it is in your list, so the consumer reads the flag straight off the
/// row.</summary>
public sealed record CatalogueRow(LocodeEntry Entry, bool InList);

/// <summary>One page of matching place rows, alongside the full count of
/// matching places and the size of the in-list subset alone.</summary>
public sealed record PlaceCataloguePage(
    IReadOnlyList<CatalogueRow> Rows,
    long Total,
    int InYourList);
