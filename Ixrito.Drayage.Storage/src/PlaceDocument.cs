using Ixrito.Drayage.Application;

using MongoDB.Bson.Serialization.Attributes;

namespace Ixrito.Drayage.Storage;

/// <summary>A place as MongoDB holds it: the UN/LOCODE as <c>_id</c> — the
/// same normalisation <see cref="Place.NormaliseLocode"/> the model applies,
/// so every catalog keys identically.</summary>
[BsonIgnoreExtraElements]
public sealed class PlaceDocument
{
    [BsonId] public string Id { get; set; } = ""; // the UN/LOCODE, normalised
    [BsonElement("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Default kind for documents written without one.
    /// </summary>
    [BsonElement("kind")] public string Kind { get; set; } = nameof(PlaceKind.Seaport);
    [BsonElement("authority")] public string Authority { get; set; } = "";
    [BsonElement("country")] public string Country { get; set; } = "";
    [BsonElement("tz")] public string TimeZone { get; set; } = "";      // IANA, e.g. Europe/Zurich

    /// <summary>Rehydrates through the domain rules: a stored kind the enum
    /// doesn't know reads as the default.</summary>
    public Place ToDomain() => new(Id, Name,
        Enum.TryParse<PlaceKind>(Kind, out var kind) ? kind : PlaceKind.Seaport,
        Authority, Country, TimeZone);

    public static PlaceDocument From(Place place) => new()
    {
        Id = Place.NormaliseLocode(place.Locode),
        Name = place.Name,
        Kind = place.Kind.ToString(),
        Authority = place.Authority,
        Country = place.Country,
        TimeZone = place.TimeZone,
    };
}
