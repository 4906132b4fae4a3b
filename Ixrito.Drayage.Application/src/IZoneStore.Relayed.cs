using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Zones, and the one mapping that decides which of them a postal code is in.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IZoneStore
{
    Task<IReadOnlyList<Zone>> ListAsync(CancellationToken ct = default);
    Task<Zone?> GetAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// The caller says whether the zone is new or existing.
    /// </summary>
    Task SaveAsync(Zone zone, bool create, CancellationToken ct = default);
    /// <summary>
    /// Removes the zone by id.
    /// </summary>
    Task DeleteAsync(string id, CancellationToken ct = default);
    /// <summary>The next <c>ZO-NNNN</c>: the last one, plus 1.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);
    /// <summary>
    /// Every membership, open and closed.
    /// </summary>
    Task<IReadOnlyList<ZoneMembership>> MembershipsAsync(CancellationToken ct = default);
    /// <summary>Opens a membership. The prior one, if any, is the caller's to
    /// close — see <see cref="CloseMembershipAsync"/>.</summary>
    Task AddMembershipAsync(ZoneMembership membership, CancellationToken ct = default);
    /// <summary>Closes the open membership as of <paramref name="on"/>.</summary>
    Task CloseMembershipAsync(string zoneId, string postalCode, DateOnly on, CancellationToken ct = default);
}
