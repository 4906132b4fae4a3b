using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Search over terminals, unconstrained by the study's region, since choosing
/// whether a region belongs in it cannot be done from inside it.
///
/// Relayed like the other captured catalogues: a plain host forwards rather
/// than answering from one it does not have.
/// </summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface ITerminalCatalogue
{
    /// <summary>A page of terminals matching <paramref name="text"/>.</summary>
    Task<CatalogueTerminalPage> ListAsync(string text, IReadOnlyCollection<string> ports, int skip, int take, CancellationToken ct = default);

    /// <summary>By synthetic id; unknown ids are simply absent.</summary>
    Task<IReadOnlyList<CatalogueTerminal>> FindAsync(IReadOnlyCollection<string> ids, CancellationToken ct = default);
}
