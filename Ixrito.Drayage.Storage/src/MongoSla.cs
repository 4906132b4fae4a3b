using Ixrito.Drayage.Application;

using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>A country, read here to resolve a terminal's ISO country code to its name.</summary>
[BsonIgnoreExtraElements]
internal sealed class CountryDocument
{
    /// <summary>
    /// The ISO country code a terminal refers to.
    /// </summary>
    [BsonId]
    public string Id { get; set; } = "";

    [BsonElement("name")]
    public string Name { get; set; } = "";
}

/// <summary>What this package reads of <c>countries</c>.</summary>
internal sealed class MongoCountryRows(Lazy<IMongoCollection<CountryDocument>> countries) : ICountryRows
{
    /// <summary>
    /// Reads the whole collection, ordered by code; an empty collection gives an empty list.
    /// </summary>
    public Task<List<CountryDocument>> AllAsync(CancellationToken ct)
        => countries.Value.Find(FilterDefinition<CountryDocument>.Empty)
            .Sort(Builders<CountryDocument>.Sort.Ascending(d => d.Id)).ToListAsync(ct);
}
