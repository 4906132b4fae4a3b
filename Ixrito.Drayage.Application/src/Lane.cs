namespace Ixrito.Drayage.Application;

/// <summary>
/// A lane the carrier quotes along — a named path from a port's origin terminal out to a
/// destination: a terminal, a store, or a zone.
/// </summary>
/// <remarks>
/// The lane is what anchors rate management. A lane is a distinct origin/destination pair,
/// so its miles and its rates do not share a key with any other lane.
///
/// <para><b>The service type is a view, not a second place to set it.</b>
/// <see cref="ServiceType"/> is derived from the destination, so the lane and its service
/// type cannot disagree.</para>
///
/// <para><b>A lane belongs to exactly one port</b> (<see cref="PortLocode"/>). Two ports
/// each needing the same route are two lanes that agree on everything else.</para>
/// </remarks>
public sealed record Lane(
    string Code,
    string Name,
    string PortLocode,
    string OriginTerminalId,
    LaneDestinationKind DestinationKind,
    string DestinationRef,
    int? Miles = null)
{
    /// <summary>
    /// The service type this lane bills under, derived from where the container ends
    /// up: <c>CY</c> for a terminal drop (<see cref="LaneDestinationKind.Facility"/>), and
    /// <c>SD</c> for every other destination. Reads the destination rather than storing
    /// the type separately, so the two cannot disagree.
    /// </summary>
    public string ServiceType => DestinationKind == LaneDestinationKind.Facility ? "CY" : "SD";
}

/// <summary>
/// Thrown when a saved lane would collide with an existing one. Carries the
/// <c>Conflict</c> so the screen can name it rather than showing a bare validation message.
/// </summary>
public sealed class LaneConflictException(LaneConflict conflict) : InvalidOperationException
{
    /// <summary>
    /// Get-only, so a catch handler reads the conflict as the exception carries it and cannot
    /// replace it before the screen names it.
    /// </summary>
    public LaneConflict Conflict { get; } = conflict;
}

/// <summary>
/// What saving a lane produced: the stored <see cref="Lane"/>, or the reason it was
/// refused.
/// </summary>
public sealed record LaneSaved(Lane? Lane, string? Refusal = null)
{
    /// <summary>Whether the lane was stored.</summary>
    public bool Stored => Lane is not null;
}
