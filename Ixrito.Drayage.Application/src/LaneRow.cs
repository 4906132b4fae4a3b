namespace Ixrito.Drayage.Application;

/// <summary>
/// A lane as the operator sees it on the Lanes screen: the path itself, the names its ids
/// stand for, and how many active rates it is carrying.
/// </summary>
public sealed record LaneRow(
    Lane Lane,
    Terminal? Origin,
    Terminal? Destination,
    Place? Port,
    int ActiveRates = 0)
{
    /// <summary>
    /// The origin's name; a mark when the path names no origin, or "terminal gone" when the
    /// named origin terminal was not found.
    /// </summary>
    public string OriginName =>
        Origin?.Name
        ?? (Lane.OriginTerminalId.Length == 0 ? "—" : "terminal gone");

    /// <summary>The destination's name; for a zone the zone is the name.</summary>
    public string DestinationName =>
        Lane.DestinationKind == LaneDestinationKind.Zone
            ? Lane.DestinationRef
            : Destination?.Name ?? "terminal gone";
}
