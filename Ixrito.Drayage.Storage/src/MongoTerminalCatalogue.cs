using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>One terminal in the live SMDG reference catalogue, as written by
/// <c>drayage-loader</c>. The catalogue is owned by the loader, not by the app, so the document
/// names map onto SMDG's own fields rather than onto our domain model.
/// Extra elements are ignored: the document type must not constrain the loader's schema.
/// </summary>
[BsonIgnoreExtraElements]
internal sealed class CatalogueTerminalDocument
{
    /// <summary>
    /// Id is the catalogue's own key, and terminals refer to it through CatalogueId.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = "";

    [BsonElement("locode")]
    public string Locode { get; set; } = "";

    [BsonElement("code")]
    public string Code { get; set; } = "";

    [BsonElement("terminal_facility_name")]
    public string Name { get; set; } = "";

    [BsonElement("terminal_company_name")]
    public string Operator { get; set; } = "";

    [BsonElement("terminal_address")]
    public string? Address { get; set; }

    [BsonElement("latitude")]
    public double? Latitude { get; set; }

    [BsonElement("longitude")]
    public double? Longitude { get; set; }

    /// <summary>
    /// A missing address becomes an empty string, while missing coordinates stay null.
    /// </summary>
    public CatalogueTerminal ToDomain() =>
        new(Id, Locode, Code, Name, Operator, Address ?? "", Latitude, Longitude);
}

/// <summary>
/// A MongoDB-backed <see cref="ITerminalCatalogue"/>: the live SMDG reference catalogue that terminals
/// bind to. Read-only by design — the catalogue is owned by <c>drayage-loader</c>, so its collection
/// is deliberately <b>not</b> this app's to own an index on.
/// </summary>
internal sealed class MongoTerminalCatalogue : ITerminalCatalogue
{
    /// <summary>The loader's terminal collection — SMDG's terminal code list, live.</summary>
    internal const string TerminalCatalogueCollection = "geography_smdg_terminal";

    private readonly ICatalogueTerminalRows _rows;

    public MongoTerminalCatalogue(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var name = DatabaseName = database is { Length: > 0 } ? database : DocumentDatabaseName.ResolveReference();
        // The rows get a lazy collection, so constructing the catalogue opens no connection.
        _rows = new MongoCatalogueTerminalRows(new(() => DocumentDatabase.Connect(connectionString, name)
            .GetCollection<CatalogueTerminalDocument>(TerminalCatalogueCollection)));
    }

    /// <summary>Test seam: drive the query logic against fake rows. Production goes through the
    /// collection constructor above.</summary>
    internal MongoTerminalCatalogue(ICatalogueTerminalRows rows, string database)
    {
        // This constructor does not check the database name, unlike the production constructor.
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
        DatabaseName = database;
    }

    public string DatabaseName { get; }

    public async Task<IReadOnlyList<CatalogueTerminal>> FindAsync(
        IReadOnlyCollection<string> ids, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // No ids means no rows, so it returns an empty list without a query.
        if (ids.Count == 0) return [];

        try
        {
            var rows = await _rows.FindAsync(ids, ct).ConfigureAwait(false);
            return [.. rows.Select(r => r.ToDomain())];
        }
        catch (Exception ex) when (ex is TimeoutException or MongoException)
        {
            // Timeouts and driver errors are wrapped so callers handle a single
            // unavailable-catalogue exception.
            throw new TerminalCatalogueUnavailableException(ex);
        }
    }

    public async Task<CatalogueTerminalPage> ListAsync(
        string? text, IReadOnlyCollection<string>? ports, int skip, int take,
        CancellationToken ct = default)
    {
        // Empty scope is "no terminal can pair", not "every terminal".
        if (ports is { Count: 0 }) return CatalogueTerminalPage.Empty;

        // Whitespace-only text counts as no search term.
        var term = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        try
        {
            // The count runs first so the total is returned even for empty or out-of-range pages.
            // For example, total 40 with skip 40 returns no rows and a total of 40.
            var total = await _rows.CountAsync(term, ports, ct).ConfigureAwait(false);
            // take <= 0 and skip past the end both skip the page query.
            if (take <= 0 || skip >= total) return new([], total);

            // A negative skip is clamped to 0, and the count check above has already passed for
            // it.
            var rows = await _rows.PageAsync(term, ports, Math.Max(0, skip), take, ct)
                .ConfigureAwait(false);
            return new([.. rows.Select(r => r.ToDomain())], total);
        }
        catch (Exception ex) when (ex is TimeoutException or MongoException)
        {
            throw new TerminalCatalogueUnavailableException(ex);
        }
    }
}
