using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The consumed Locode library — search, and the kind/state filters the
/// catalogue page uses. A library feature the drayage pages depend on, so
/// it's relayed: a local main service still serves it from its own copy.
/// </summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface ILocodeDirectory
{
    /// <summary>
    /// Returns an entry, not a nullable one, unlike the place store's lookup by LOCODE.
    /// </summary>
    Task<LocodeEntry> FindAsync(string locode, CancellationToken ct = default);
    /// <summary>Substring, not mere prefix: "angeles" finds Los Angeles.</summary>
    Task<IReadOnlyList<LocodeEntry>> SearchAsync(string text, int limit = 20, CancellationToken ct = default);
    /// <summary>
    /// Pages by skip and take, so the catalogue page can narrow by kind and state together.
    /// </summary>
    Task<LocodePage> ListAsync(LocodeQuery query, int skip, int take, CancellationToken ct = default);
}
