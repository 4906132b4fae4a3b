namespace Ixrito.Drayage.Application;

/// <summary>
/// Query port over the trip log (single-tenant).
/// </summary>
public interface ITripStore
{
    /// <summary>Every trip.</summary>
    Task<IReadOnlyList<Trip>> ListAsync(CancellationToken ct = default);

    /// <summary>Every trip for an order.</summary>
    Task<IReadOnlyList<Trip>> ForOrderAsync(string orderRef, CancellationToken ct = default);

    /// <summary>Upserts a trip; <paramref name="create"/> marks a new one.</summary>
    Task SaveAsync(Trip trip, bool create, CancellationToken ct = default);

    /// <summary>Reserves the next Reference.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);

    /// <summary>Deletes a trip.</summary>
    Task DeleteAsync(string reference, CancellationToken ct = default);
}
