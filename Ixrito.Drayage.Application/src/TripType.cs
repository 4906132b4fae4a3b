namespace Ixrito.Drayage.Application;

/// <summary>
/// The kind of leg a trip is. EmptyReturn ends where the leg names.
/// </summary>
public enum TripType
{
    PullFromTerminal,
    DeliverToConsignee,
    /// <summary>Return an empty to where the leg names.</summary>
    EmptyReturn,
    RailDrayage
}
