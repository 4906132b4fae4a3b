namespace Ixrito.Drayage.Application;

/// <summary>
/// Query port over the postal-code zones and their memberships (single-tenant).
/// </summary>
public interface IZoneStore
{
    /// <summary>Every zone.</summary>
    Task<IReadOnlyList<Zone>> ListAsync(CancellationToken ct = default);

    /// <summary>One zone, or null.</summary>
    Task<Zone?> GetAsync(string id, CancellationToken ct = default);

    /// <summary>Upserts a zone; <paramref name="create"/> marks a new one.</summary>
    Task SaveAsync(Zone zone, bool create, CancellationToken ct = default);

    /// <summary>Reserves the next Reference.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);

    /// <summary>Deletes a zone.</summary>
    Task DeleteAsync(string id, CancellationToken ct = default);

    /// <summary>Every membership, across all zones.</summary>
    Task<IReadOnlyList<ZoneMembership>> MembershipsAsync(CancellationToken ct = default);

    /// <summary>Appends a membership.</summary>
    Task AddMembershipAsync(ZoneMembership membership, CancellationToken ct = default);

    /// <summary>Closes a membership on the given date.</summary>
    Task CloseMembershipAsync(string zoneId, string postalCode, DateOnly on, CancellationToken ct = default);
}
