namespace Ixrito.Drayage.Application;

/// <summary>
/// The two things a destination's dropdown lists together — a Facility is
/// one of the kinds (terminal, port, site) the server sorts out.
/// </summary>
public enum LaneDestinationKind { Facility, Zone }
