using Ixrito.Application.Relay;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Quoted and savable quotes. One aggregate, one store: the two kinds differ in what
/// <em>must</em> be filled in, not in shape or lifecycle.
///
/// Does not carry the container lines — that is <see cref="IQuoteContainerStore"/>,
/// the same ownership-not-nesting separation as trips.
/// </summary>
[Relayed("drayage", json: typeof(DrayageRelayJson))]
public interface IQuoteStore
{
    /// <summary>
    /// Returns a quote, not a nullable one.
    /// </summary>
    Task<Quote> GetAsync(string reference, CancellationToken ct = default);
    Task<IReadOnlyList<Quote>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// The caller says whether the quote is new or existing.
    /// </summary>
    Task SaveAsync(Quote quote, bool create, CancellationToken ct = default);
    /// <summary>
    /// The container lines live in the other store, so clearing them is a separate call.
    /// </summary>
    Task DeleteAsync(string reference, CancellationToken ct = default);
    /// <summary>The next <c>QT-NNNN</c> reference: the last one, plus 1.</summary>
    Task<string> NextReferenceAsync(CancellationToken ct = default);
}
