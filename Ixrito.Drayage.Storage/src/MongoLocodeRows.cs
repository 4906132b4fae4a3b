/*
 * Serves locode rows from one MongoDB collection that is opened lazily, so no connection is made
 * until the first query needs it. Exact lookup goes by `_id`, while search and listing build
 * case-insensitive, start-anchored regexes from an escaped term. Paging and counting share one
 * predicate built by `Listing`, so a page and its total always filter the same way.
 */
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage.Storage;

using System.Text.RegularExpressions;

using MongoDB.Bson;
using MongoDB.Driver;

/// <summary>The reference LOCODE rows over one MongoDB collection.</summary>
internal sealed class MongoLocodeRows : ILocodeRows
{
    /// <summary>
    /// Every method reads `Value` on each call; the first read runs the connect-and-get-collection
    /// factory, and later reads reuse its result.
    /// </summary>
    private readonly Lazy<IMongoCollection<LocodeDocument>> _locodes;

    public MongoLocodeRows(Lazy<IMongoCollection<LocodeDocument>> locodes) => _locodes = locodes;

    /// <summary>
    /// This is an exact, case-sensitive match on `_id`; the directory's `FindAsync` trims and
    /// upper-cases the code before calling, so "chzrh " looks up "CHZRH".
    /// </summary>
    public Task<LocodeDocument?> ByIdAsync(string id, CancellationToken ct) =>
        _locodes.Value.Find(d => d.Id == id).FirstOrDefaultAsync(ct);

    public Task<List<LocodeDocument>> ByPrefixAsync(string term, int limit, CancellationToken ct)
    {
        // `Regex.Escape` makes the term literal, so "A.B" matches a real dot rather than any
        // character; `^` anchors at the start and "i" ignores case, so "ch" matches code "CHZRH"
        // and name "Chur".
        var regex = new BsonRegularExpression("^" + EscapeRegex(term), "i");
        var filter = Builders<LocodeDocument>.Filter.Regex(d => d.Id, regex)
                   | Builders<LocodeDocument>.Filter.Regex(d => d.Name, regex);
        // No sort is applied before the limit, so when more rows match than `limit`, the server
        // decides which ones are returned; the directory reorders only those.
        return _locodes.Value.Find(filter).Limit(limit).ToListAsync(ct);
    }

    /// <summary>
    /// Ascending `_id` order gives skip/take a fixed sequence, so consecutive pages neither repeat
    /// nor drop rows.
    /// </summary>
    public Task<List<LocodeDocument>> PageAsync(LocodeRowFilter filter, int skip, int take, CancellationToken ct) =>
        _locodes.Value.Find(Listing(filter)).Sort(Builders<LocodeDocument>.Sort.Ascending(d => d.Id))
            .Skip(skip).Limit(take).ToListAsync(ct);

    public Task<long> CountAsync(LocodeRowFilter filter, CancellationToken ct) =>
        filter.IsEverything
            ? _locodes.Value.EstimatedDocumentCountAsync(cancellationToken: ct)
            : _locodes.Value.CountDocumentsAsync(Listing(filter), cancellationToken: ct);

    /// <summary>The listing predicate: a case-insensitive prefix on code or
    /// name, the country as a code prefix (inside or outside it), the
    /// function read positively (some listed function, so a row without
    /// functions is hidden by it), and exclusion by membership
    /// (<c>nin</c>).</summary>
    private static FilterDefinition<LocodeDocument> Listing(LocodeRowFilter row)
    {
        var filters = Builders<LocodeDocument>.Filter;
        var all = filters.Empty;
        if (row.Term is { } term)
        {
            var regex = new BsonRegularExpression("^" + EscapeRegex(term), "i");
            all &= filters.Or(
                filters.Regex(d => d.Id, regex),
                filters.Regex(d => d.Name, regex));
        }
        if (row.Country is { } country)
        {
            // The country matches as a code prefix, so "CH" selects "CHZRH"; with `InCountry`
            // false the prefix is negated and only other countries remain.
            var prefix = filters.Regex(d => d.Id, new BsonRegularExpression("^" + EscapeRegex(country)));
            all &= row.InCountry ? prefix : filters.Not(prefix);
        }
        var function = row.Kind switch
        {
            LocodeKind.Seaports => "port",
            LocodeKind.RailTerminals => "rail",
            LocodeKind.InlandDepots => "multimodal",
            _ => null,
        };
        // Kinds outside the three mapped ones yield null and add no function condition.
        if (function is not null)
            all &= filters.AnyEq(d => d.Functions, function);
        // A null or empty exclusion list adds no condition.
        if (row.Excluding is { Count: > 0 } excluding)
            all &= filters.Nin(d => d.Id, excluding);
        return all;
    }

    private static string EscapeRegex(string term) => Regex.Escape(term);
}
