using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>Yards — the places units and equipment stand. Top level, saved in full.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IYardStore
{
    Task<IReadOnlyList<Yard>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Saves the yard in full, with no create flag.
    /// </summary>
    Task SaveAsync(Yard yard, CancellationToken ct = default);
    /// <summary>
    /// Removes the yard by id.
    /// </summary>
    Task DeleteAsync(string id, CancellationToken ct = default);
    /// <summary>The next <c>YRD-NNNN</c>: the last one, plus 1.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);
}
