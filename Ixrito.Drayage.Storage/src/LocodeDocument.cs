using Ixrito.Drayage.Application;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using Ixrito.Persistence;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Stored fields with no property here are skipped on read rather than failing deserialization.
/// </summary>
[BsonIgnoreExtraElements]
internal sealed class LocodeDocument
{
    /// <summary>
    /// These are matched exactly and case-sensitively against the functions array, so "Port" would
    /// not count.
    /// </summary>
    internal const string Port = "port";
    internal const string Rail = "rail";
    internal const string Multimodal = "multimodal";

    // UN/LOCODE is unique, so it doubles as Mongo's `_id`.
    [BsonId] public string Id { get; set; } = "";
    [BsonElement("name")] public string Name { get; set; } = "";
    [BsonElement("country")] public string Country { get; set; } = "";
    [BsonElement("subdivision")] public string? Subdivision { get; set; }
    [BsonElement("lat")] public double? Latitude { get; set; }
    [BsonElement("lng")] public double? Longitude { get; set; }
    [BsonElement("functions")] public List<string>? Functions { get; set; }

    public LocodeEntry ToDomain() => new(
        Id, Name, Country, CombinedIso(Country, Subdivision), Latitude, Longitude, FunctionsOf(Functions));

    /// <summary>
    /// A null list yields None, and unrecognised strings are ignored; for example
    /// ["port","rail","x"] gives Port | Rail.
    /// </summary>
    private static LocodeFunctions FunctionsOf(List<string>? functions) =>
        functions is null
            ? LocodeFunctions.None
            : (functions.Contains(Port) ? LocodeFunctions.Port : LocodeFunctions.None)
              | (functions.Contains(Rail) ? LocodeFunctions.Rail : LocodeFunctions.None)
              | (functions.Contains(Multimodal) ? LocodeFunctions.Multimodal : LocodeFunctions.None);

    /// <summary>
    /// "US" with "CA" gives "US-CA"; a subdivision already holding a hyphen, such as "US-CA", or a
    /// blank country leaves the subdivision as it is; a blank subdivision gives null.
    /// </summary>
    private static string? CombinedIso(string country, string? subdivision) =>
        string.IsNullOrWhiteSpace(subdivision)
            ? null
            : subdivision.Contains('-') || string.IsNullOrWhiteSpace(country)
                ? subdivision
                : $"{country}-{subdivision}";
}
