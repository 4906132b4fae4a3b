/*
 * Declares LOCODE gazetteer reads: lookup of one row by id, prefix search capped by a limit, and
 * filtered paging with a count.
 */
namespace Ixrito.Drayage.Storage;

/// <summary>
/// LOCODE gazetteer row data (<see cref="LocodeDocument"/>).
/// </summary>
internal interface ILocodeRows
{
    Task<LocodeDocument?> ByIdAsync(string id, CancellationToken ct);
    Task<List<LocodeDocument>> ByPrefixAsync(string term, int limit, CancellationToken ct);
    Task<List<LocodeDocument>> PageAsync(LocodeRowFilter filter, int skip, int take, CancellationToken ct);
    /// <summary>
    /// Takes the same filter type as PageAsync, so a caller can count the rows it pages through.
    /// </summary>
    Task<long> CountAsync(LocodeRowFilter filter, CancellationToken ct);
}
