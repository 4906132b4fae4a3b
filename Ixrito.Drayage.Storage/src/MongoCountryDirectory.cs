using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>The Mongo-backed country directory, over the database's <c>geography_unlocode_country</c>
/// collection: the national rows of the maintained UN/LOCODE register. Read model, never a store
/// this service writes. Empty is healthy-empty; a broken read is
/// <see cref="CountryDirectoryUnavailableException"/>.</summary>
internal sealed class MongoCountryDirectory : ICountryDirectory
{
    /// <summary>The geography service's UN/LOCODE country collection.</summary>
    internal const string CountryCollection = "geography_unlocode_country";

    private readonly ICountryRows _rows;

    /// <summary>The directory over a database. Nothing connects until the first read.</summary>
    public MongoCountryDirectory(string connectionString, string? database = null)
    {
        // A blank connection string fails here, at construction, rather than on the first read
        // inside the lazy connect.
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // An empty database name counts as none and falls back to the resolved reference.
        DatabaseName = database is { Length: > 0 } ? database : DocumentDatabaseName.ResolveReference();
        // Copied to a local so the lazy factory captures the settled name.
        var name = DatabaseName;
        _rows = new MongoCountryRows(new Lazy<IMongoCollection<CountryDocument>>(
            () => DocumentDatabase.Connect(connectionString, name)
                .GetCollection<CountryDocument>(CountryCollection)));
    }

    /// <summary>Over an existing access strategy.</summary>
    internal MongoCountryDirectory(ICountryRows rows, string database)
    {
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
        DatabaseName = database;
    }

    public string DatabaseName { get; }

    /// <inheritdoc />
    public async Task<IReadOnlyList<IsoCountry>> ListAsync(CancellationToken ct = default)
    {
        List<CountryDocument> rows;
        try
        {
            // Only Mongo and timeout failures become an outage; cancellation and other exceptions
            // pass through unchanged.
            rows = await _rows.AllAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is MongoException or TimeoutException)
        {
            throw new CountryDirectoryUnavailableException(ex);
        }

        // Only two-character ids are kept, so longer register codes drop out; ordinal order makes
        // "GB" sort before "ga".
        return rows
            .Where(r => r.Id.Length == 2)
            .OrderBy(r => r.Id, StringComparer.Ordinal)
            .Select(r => new IsoCountry(r.Id, r.Name))
            .ToList();
    }
}
