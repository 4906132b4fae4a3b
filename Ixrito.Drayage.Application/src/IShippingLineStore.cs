/*
 * Relayed store contract for shipping lines, keyed by organization id, so each organization
 * carries at most one line; saves take a create flag.
 */
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>A steamship line's extension, keyed by the organization it covers.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IShippingLineStore
{
    /// <summary>
    /// Null when no line extends that organization.
    /// </summary>
    Task<ShippingLine?> GetAsync(string organizationId, CancellationToken ct = default);
    Task<IReadOnlyList<ShippingLine>> ListAsync(CancellationToken ct = default);
    Task SaveAsync(ShippingLine line, bool create, CancellationToken ct = default);
    Task DeleteAsync(string organizationId, CancellationToken ct = default);
}
