namespace Ixrito.Accounting.Application.Books;

/// <summary>
/// The practice ledgers a tenant can start from, as a desk-driven service — the templates and
/// loading one both go through the engine. Resolving the books the click landed in is the
/// caller's business, so this takes a handle, not a scope.
/// </summary>
public sealed class SampleLedgerService(IBook book)
{
    /// <summary>The practice ledgers, in the engine's order.</summary>
    public Task<IReadOnlyList<SampleLedger>> TemplatesAsync(CancellationToken ct = default)
        => book.SampleLedgersAsync(ct);

    /// <summary>
    /// Loads a practice ledger into the open book; this only drives the click.
    /// </summary>
    public Task CreateAsync(string templateId, CancellationToken ct = default)
        => book.CreateBooksAsync(templateId, ct);
}
