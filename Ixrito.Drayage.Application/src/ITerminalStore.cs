/*
 * Relayed store contract for terminals by id; SaveAsync returns the stored Terminal rather than
 * nothing.
 */
using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface ITerminalStore
{
    /// <summary>
    /// Null when no terminal has that id.
    /// </summary>
    Task<Terminal?> GetAsync(string id, CancellationToken ct = default);
    Task<IReadOnlyList<Terminal>> ListAsync(CancellationToken ct = default);
    Task<Terminal> SaveAsync(Terminal terminal, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
