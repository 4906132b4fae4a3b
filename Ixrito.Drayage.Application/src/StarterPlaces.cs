using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The starter list of places drayage runs between, read from the embedded seed resource at
/// <c>Seed/starter-places.json</c>.
/// </summary>
public static class StarterPlaces
{
    /// <summary>
    /// Must match the embedded resource's manifest name, or Load throws.
    /// </summary>
    private const string Resource = "Ixrito.Drayage.Application.Seed.starter-places.json";

    /// <summary>
    /// Lazy with the default thread-safe mode runs Load at most once, on first read of All, so
    /// concurrent callers share one list; if Load throws, the same exception is cached and rethrown
    /// on every later read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Place>> Loaded = new(Load);

    /// <summary>The starter places, in seed order.</summary>
    public static IReadOnlyList<Place> All => Loaded.Value;

    /// <summary>Reads and resolves the seed rows.</summary>
    private static IReadOnlyList<Place> Load()
    {
        using var stream = typeof(StarterPlaces).Assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException(
                $"The starter places are not packed: resource '{Resource}' is missing.");

        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() }
        };

        // A JSON null document yields an empty list rather than null; Web defaults match property
        // names case-insensitively, and the enum converter reads Kind from its name.
        var rows = JsonSerializer.Deserialize<List<Row>>(stream, options) ?? [];

        return [.. rows.Select(r => new Place(Place.NormaliseLocode(r.Locode), r.Name, r.Kind, r.Authority, r.Country, r.TimeZone))];
    }

    /// <summary>One seed row, shaped exactly like starter-places.json.</summary>
    private sealed record Row(string Locode, string Name, PlaceKind Kind, string Authority, string Country, string TimeZone);
}
