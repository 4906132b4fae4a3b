
namespace Ixrito.Drayage.Application;

/// <summary>One card on the planner board: an order with its current trip resolved.
/// Humans want names; the database wants ids — this view is the seam between them.</summary>
public sealed record BoardRow(
    Order Order,
    TripRow Current,
    int TripCount,
    ContainerStatus? Status,
    IReadOnlyList<string> Numbers,
    string Customer,
    string? DriverName,
    bool Reefer)
{
    public Trip Trip => Current.Trip;

    /// <summary>
    /// A null status counts as not held.
    /// </summary>
    public bool Held => Status == ContainerStatus.Held;

    public string TripOf => $"Trip {Trip.Seq} of {TripCount}";

    /// <summary>
    /// A hold outranks any assigned driver, so a held card never shows the driver's name.
    /// </summary>
    public string DriverLine =>
        Held ? "held — cannot dispatch" : DriverName ?? "no driver";
}
