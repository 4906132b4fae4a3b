using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>A quote's loads — saved and removed as rows, with no aggregate method,
/// because its reference is both key and owner.</summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IQuoteContainerStore
{
    Task<IReadOnlyList<QuoteContainer>> ListAsync(CancellationToken ct = default);
    /// <summary>Inserts on the composite key.</summary>
    Task SaveAsync(QuoteContainer container, CancellationToken ct = default);
    /// <summary>
    /// Removes the quote's loads together, since its reference owns every row.
    /// </summary>
    Task DeleteForQuoteAsync(string reference, CancellationToken ct = default);
}
