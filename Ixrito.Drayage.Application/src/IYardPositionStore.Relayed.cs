using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Map placements — one row per placed cell. <c>(yard_id, position)</c> is the key.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IYardPositionStore
{
    Task<IReadOnlyList<YardPosition>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// One row per placed cell.
    /// </summary>
    Task SaveAsync(YardPosition position, CancellationToken ct = default);
    /// <summary>
    /// Removes one placed cell by its composite key of yard and position.
    /// </summary>
    Task DeleteAsync(string yardId, string position, CancellationToken ct = default);
}
