using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Which marine terminal a steamship line serves. Edited from the
/// terminal pages, where the whole set of lines at once is on view.
/// </summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface ILineTerminalStore
{
    /// <summary>
    /// Lines and terminals pair up here. Removal works by link id, by line or by terminal.
    /// </summary>
    Task<IReadOnlyList<LineTerminal>> ListAsync(CancellationToken ct = default);
    Task SaveAsync(LineTerminal link, CancellationToken ct = default);
    /// <summary>
    /// A line is named by its organization id, the same key the shipping-line store uses.
    /// </summary>
    Task DeleteForLineAsync(string lineOrganizationId, CancellationToken ct = default);
    Task DeleteForTerminalAsync(string terminalId, CancellationToken ct = default);
    Task DeleteAsync(string id, CancellationToken ct = default);
}
