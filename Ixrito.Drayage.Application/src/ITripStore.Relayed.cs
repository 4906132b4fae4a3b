using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Trips. Top level rather than beneath a job, so <see cref="ForOrderAsync"/>
/// relates the two without either owning the other.
/// </summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface ITripStore
{
    Task<IReadOnlyList<Trip>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Trips that point at the order by reference. The order does not hold them.
    /// </summary>
    Task<IReadOnlyList<Trip>> ForOrderAsync(string orderRef, CancellationToken ct = default);
    /// <summary>
    /// The caller says whether the trip is new or existing.
    /// </summary>
    Task SaveAsync(Trip trip, bool create, CancellationToken ct = default);
    /// <summary>The next <c>TR-NNNN</c> — last one, plus 1.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);

    /// <summary>Removes a trip.</summary>
    Task DeleteAsync(string reference, CancellationToken ct = default);
}
