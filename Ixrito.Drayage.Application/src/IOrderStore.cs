/*
 * Relayed store contract for orders, which are addressed by reference; new references come from
 * NextReferenceAsync, and saves carry a create flag.
 */
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>A job.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IOrderStore
{
    Task<Order> GetAsync(string reference, CancellationToken ct = default);
    Task<IReadOnlyList<Order>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// The create flag tells a first save apart from an update of an existing reference.
    /// </summary>
    Task SaveAsync(Order order, bool create, CancellationToken ct = default);
    Task DeleteAsync(string reference, CancellationToken ct = default);
    /// <summary>The next <c>DO-NNNN</c> reference: the last one, plus 1.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);
}
