using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Cost rows — grids of money per lane, not per-row aggregates.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IRateStore
{
    Task<IReadOnlyList<Rate>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Nullable: the id may name no rate.
    /// </summary>
    Task<Rate?> GetAsync(string id, CancellationToken ct = default);
    /// <summary>
    /// The caller says whether the rate is new or existing.
    /// </summary>
    Task SaveAsync(Rate rate, bool create, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
