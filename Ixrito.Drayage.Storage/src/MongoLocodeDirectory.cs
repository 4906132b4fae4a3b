using Ixrito.Drayage.Application;
using Ixrito.Persistence;

using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

using MongoDB.Bson;
using MongoDB.Driver;

/// <summary>
/// The UN/LOCODE directory over MongoDB. Thin over
/// <see cref="ILocodeRows"/> (the tests' fake swaps in there). Collection is
/// <c>geography_unlocode</c>; connects through
/// <see cref="DocumentDatabase.Connect(string,string)"/>.
/// </summary>
internal sealed class MongoLocodeDirectory : ILocodeDirectory
{
    /// <summary>
    /// Collection name the lazy connection opens; the directory reads only this collection.
    /// </summary>
    internal const string Collection = "geography_unlocode";

    private readonly ILocodeRows _rows;

    public MongoLocodeDirectory(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        DatabaseName = database is { Length: > 0 }
            ? database
            : DocumentDatabaseName.ResolveReference();
        // Copied into a local so the lambda captures the resolved name, not the property.
        var name = DatabaseName;
        // Lazy so building the directory never touches the server; the first read connects, and a
        // connect fault surfaces then, inside Read.
        _rows = new MongoLocodeRows(new Lazy<IMongoCollection<LocodeDocument>>(
            () => DocumentDatabase.Connect(connectionString, name)
                .GetCollection<LocodeDocument>(Collection)));
    }

    /// <summary>Internal seam for the tests: a fake row source, no server,
    /// the real ranking and precedence code paths.</summary>
    internal MongoLocodeDirectory(ILocodeRows rows, string database)
    {
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
        DatabaseName = database;
    }

    /// <summary>The database this directory reads (the one passed in,
    /// else the resolved reference database).</summary>
    public string DatabaseName { get; }

    public async Task<LocodeEntry?> FindAsync(string locode, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(locode)) return null;
        // Ids are stored upper-case, so "  deham " and "DEHAM" find the same row.
        var id = locode.Trim().ToUpperInvariant();
        var document = await Read(() => _rows.ByIdAsync(id, ct)).ConfigureAwait(false);
        return document?.ToDomain();
    }

    public async Task<IReadOnlyList<LocodeEntry>> SearchAsync(
        string text, int limit = 20, CancellationToken ct = default)
    {
        // Blank text or a non-positive limit yields an empty list without a query.
        if (string.IsNullOrWhiteSpace(text) || limit <= 0) return [];
        var term = text.Trim();
        var matched = await Read(() => _rows.ByPrefixAsync(term, limit, ct)).ConfigureAwait(false);

        // Code-prefix matches first, then name order.
        return [.. matched
            .OrderByDescending(d => d.Id.StartsWith(term, StringComparison.OrdinalIgnoreCase))
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
            .Select(d => d.ToDomain())];
    }

    public async Task<LocodePage> ListAsync(
        LocodeQuery query, int skip, int take, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        // A negative skip reads as zero.
        skip = Math.Max(0, skip);
        var text = string.IsNullOrWhiteSpace(query.Text) ? null : query.Text.Trim();
        var country = Iso(query.Country);
        // An explicit country filter wins; the place-first ordering only applies when no single
        // country is chosen.
        var first = country is null ? Iso(query.FirstCountry) : null;

        if (first is null)
        {
            var filter = new LocodeRowFilter(text, country, true, query.Kind, query.Excluding);
            var total = await Read(() => _rows.CountAsync(filter, ct)).ConfigureAwait(false);
            // Skips the page query when nothing would be returned, but still reports the total.
            if (take <= 0 || skip >= total) return new LocodePage([], total);
            var page = await Read(() => _rows.PageAsync(filter, skip, take, ct))
                .ConfigureAwait(false);
            return new LocodePage([.. page.Select(d => d.ToDomain())], total);
        }

        // Place-first: one collection, two scopes (in; not in); in-country
        // rows sort first and the total counts both scopes.
        var inside = new LocodeRowFilter(text, first, true, query.Kind, query.Excluding);
        // Same term, kind and exclusions, only the country scope flipped, so the two scopes
        // partition the filtered rows.
        var outside = inside with { InCountry = false };
        var inCountry = await Read(() => _rows.CountAsync(inside, ct)).ConfigureAwait(false);
        var elsewhere = await Read(() => _rows.CountAsync(outside, ct)).ConfigureAwait(false);

        var rows = new List<LocodeDocument>();
        // Example: 5 in-country, skip 3, take 10 gives in-country rows 3..4, then remaining 8 from
        // elsewhere at skip 0.
        if (take > 0 && skip < inCountry)
            rows.AddRange(await Read(() => _rows.PageAsync(inside, skip, take, ct))
                .ConfigureAwait(false));
        var remaining = take - rows.Count;
        // Offset into the elsewhere scope; zero while the page still starts inside the country.
        // With skip 12 and 5 in-country it is 7.
        var skipElsewhere = (int)Math.Max(0L, skip - inCountry);
        if (remaining > 0 && skipElsewhere < elsewhere)
            rows.AddRange(await Read(() => _rows.PageAsync(outside, skipElsewhere, remaining, ct))
                .ConfigureAwait(false));
        // Total counts both scopes so paging spans the whole combined list.
        return new LocodePage([.. rows.Select(d => d.ToDomain())], inCountry + elsewhere);
    }

    /// <summary>Upper-cased ISO-3166 alpha-2, or null for anything else (the
    /// handlers pass through whatever a query string brought).</summary>
    private static string? Iso(string? country)
    {
        var value = country?.Trim().ToUpperInvariant();
        // Anything not two characters after trimming, including null, means no country.
        return value is { Length: 2 } ? value : null;
    }

    /// <summary>Mongo faults and timeouts cross as the persistence-free
    /// <see cref="LocodeDirectoryUnavailableException"/>.</summary>
    private static async Task<T> Read<T>(Func<Task<T>> query)
    {
        try { return await query().ConfigureAwait(false); }
        catch (Exception ex) when (ex is TimeoutException or MongoException)
        { throw new LocodeDirectoryUnavailableException(ex); }
    }
}
