/*
 * Counts and pages terminal-catalogue rows with one shared filter built from an optional search
 * term and an optional port list, so a total and the page beside it always describe the same set
 * of rows. The collection is resolved lazily on the first query. Pages are sorted by id before
 * skipping, which keeps paging stable. Lookup by ids uses none of the listing filter.
 */
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>The Mongo-backed terminal-catalogue query: filter + sort + paging, extracted from the
/// catalogue so the query logic runs against any <see cref="IMongoCollection{T}"/>.</summary>
internal sealed class MongoCatalogueTerminalRows : ICatalogueTerminalRows
{
    /// <summary>
    /// Each method reads Value, so no connection or collection is resolved until the first query
    /// runs.
    /// </summary>
    private readonly Lazy<IMongoCollection<CatalogueTerminalDocument>> _terminals;

    public MongoCatalogueTerminalRows(Lazy<IMongoCollection<CatalogueTerminalDocument>> terminals) => _terminals = terminals;

    /// <summary>
    /// Sorting by id ascending before Skip and Limit fixes page boundaries; for example, skip 20
    /// and take 10 return the 21st to 30th matching rows in id order.
    /// </summary>
    public Task<List<CatalogueTerminalDocument>> PageAsync(
        string? term, IReadOnlyCollection<string>? ports, int skip, int take, CancellationToken ct) =>
        _terminals.Value.Find(Listing(term, ports))
            .Sort(Builders<CatalogueTerminalDocument>.Sort.Ascending(d => d.Id))
            .Skip(skip)
            .Limit(take)
            .ToListAsync(ct);

    /// <summary>
    /// Only the ids are matched, so rows outside the port scope or with a set valid_to are returned
    /// too, in no set order.
    /// </summary>
    public Task<List<CatalogueTerminalDocument>> FindAsync(IReadOnlyCollection<string> ids, CancellationToken ct) =>
        _terminals.Value.Find(Builders<CatalogueTerminalDocument>.Filter.In(d => d.Id, ids))
            .ToListAsync(ct);

    public Task<long> CountAsync(string? term, IReadOnlyCollection<string>? ports, CancellationToken ct) =>
        _terminals.Value.CountDocumentsAsync(Listing(term, ports), cancellationToken: ct);

    /// <summary>The listing contract: current rows inside the port scope, matching the term against
    /// any of name, operator, code as a case-insensitive prefix regex.</summary>
    private static FilterDefinition<CatalogueTerminalDocument> Listing(
        string? term, IReadOnlyCollection<string>? ports)
    {
        // A null equality in MongoDB matches a missing valid_to as well as an explicit null.
        var filter = Builders<CatalogueTerminalDocument>.Filter.Eq<BsonNull>("valid_to", BsonNull.Value);
        // A null port list applies no port restriction, while an empty list matches no rows.
        if (ports is not null) filter &= Builders<CatalogueTerminalDocument>.Filter.In(d => d.Locode, ports);
        if (term is not null)
        {
            // Escaping makes the term literal, so "A.B" matches only "A.B", and the "^" anchor
            // with the "i" flag lets "apm" match a name starting "APM".
            var pattern = new BsonRegularExpression("^" + Regex.Escape(term), "i");
            filter &= Builders<CatalogueTerminalDocument>.Filter.Or(
                Builders<CatalogueTerminalDocument>.Filter.Regex(d => d.Name, pattern),
                Builders<CatalogueTerminalDocument>.Filter.Regex(d => d.Operator, pattern),
                Builders<CatalogueTerminalDocument>.Filter.Regex(d => d.Code, pattern));
        }
        return filter;
    }
}
