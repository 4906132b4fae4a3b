using Ixrito.Drayage.Application;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Reads the postal-code reference table: city and post-code data loaded into MongoDB.
/// </summary>
internal sealed class MongoPostalCodeDirectory : IPostalCodeDirectory
{
    internal const string CityPostalCollection = "geography_city_postal";

    private readonly ICityPostalRows _rows;

    public MongoPostalCodeDirectory(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // Only a non-empty name overrides the default; an empty string falls through to the
        // resolved reference database.
        DatabaseName = database is { Length: > 0 } d ? d : Persistence.DocumentDatabaseName.ResolveReference();

        // Captured into a local so the lazy factory closes over the name, not the whole instance.
        var name = DatabaseName;

        // Lazy: constructing a client does not connect, so this is free at startup.
        _rows = new MongoCityPostalRows(new Lazy<IMongoCollection<CityPostalDocument>>(() =>
            Persistence.DocumentDatabase.Connect(connectionString, name)
                .GetCollection<CityPostalDocument>(CityPostalCollection)));
    }

    // The translation only, over recorded rows.
    internal MongoPostalCodeDirectory(ICityPostalRows rows, string database)
    {
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
        DatabaseName = database;
    }

    public string DatabaseName { get; }

    public async Task<IReadOnlyList<PostalCity>> CitiesAsync(string state, CancellationToken ct = default)
    {
        var st = Key(state);
        if (st is null) return [];

        // One group per city, each carrying its own codes, ordered by city name.
        var rows = await Read(() => _rows.CitiesAsync(st, ct)).ConfigureAwait(false);
        // City names compare case-insensitively for order, while codes sort ordinally so numeric
        // codes keep digit order.
        return [.. rows.OrderBy(g => g.City, StringComparer.OrdinalIgnoreCase).Select(g => new PostalCity(
            Country: g.Country,
            State: st,
            City: g.City,
            PlaceGeoid: g.PlaceGeoid,
            Codes: [.. g.Codes.Order(StringComparer.Ordinal)],
            // An edition the import didn't carry reads as empty.
            Edition: g.Edition ?? ""))];
    }

    public async Task<IReadOnlyList<CityPostalCode>> CodesOfCityAsync(string state, string city,
        CancellationToken ct = default)
    {
        var st = Key(state);
        // A blank city returns nothing without a query; the city is trimmed but keeps its case.
        if (st is null || string.IsNullOrWhiteSpace(city)) return [];
        var rows = await Read(() => _rows.CodesOfCityAsync(st, city.Trim(), ct)).ConfigureAwait(false);
        return [.. rows.Select(r => r.ToDomain())];
    }

    public async Task<CityPostalCode?> CityOfCodeAsync(string postalCode, string country = "US",
        CancellationToken ct = default)
    {
        // A blank country yields null rather than the US default, since only an omitted argument
        // takes the default.
        if (string.IsNullOrWhiteSpace(postalCode) || Key(country) is not { } iso) return null;
        var row = await Read(() => _rows.ByCodeAsync(iso, postalCode.Trim(), ct)).ConfigureAwait(false);
        return row?.ToDomain();
    }

    // Queries answer from the import and nothing else: nothing is ever written here.

    // Country and state codes are matched trimmed and upper-cased.
    private static string? Key(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();

    // A driver timeout or failure surfaces as the directory being unavailable, never as an empty answer.
    private static async Task<T> Read<T>(Func<Task<T>> query)
    {
        try
        {
            return await query().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or MongoException)
        {
            // The original exception is kept as the inner exception; cancellation and other errors
            // pass through unchanged.
            throw new PostalCodeDirectoryUnavailableException(ex);
        }
    }
}
