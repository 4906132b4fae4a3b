using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage;

/// <summary>
/// A reference layer of cities and CDPs, fetched only for the part of the map on screen and only
/// once zoomed in far enough.
///
/// <para>Each place is a dot toned by the service area: <see cref="MapTone.Inside"/> for a place
/// the operator's cities reach, <see cref="MapTone.Excluded"/> for one switched off, and
/// <see cref="MapTone.Muted"/> for the rest.</para>
/// </summary>
internal sealed class WorldCityFeatures : IMapFeatures
{
  /// <summary>The zoom level below which this layer draws nothing.</summary>
  public const double MinZoom = 8;

  /// <summary>The most places read for one viewport.</summary>
  public const int Limit = 2_500;

  private readonly IServiceAreaCities _cities;

  /// <summary>Drawn, so a tap can be turned back into the record it was drawn from.</summary>
  private readonly Dictionary<string, ServiceAreaCity> _drawn = new(StringComparer.Ordinal);

  public WorldCityFeatures(IServiceAreaCities cities)
  {
    _cities = cities;
    Inside = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
    Excluded = new HashSet<string>(StringComparer.Ordinal);
  }

  /// <summary>The places the operator's cities cover, each with the names of the cities covering it.</summary>
  public IReadOnlyDictionary<string, IReadOnlyList<string>> Inside { get; set; }

  /// <summary>The places a city has been switched off for.</summary>
  public IReadOnlySet<string> Excluded { get; set; }

  /// <summary>The record a feature was drawn from, for showing it on a tap.</summary>
  public ServiceAreaCity? Drawn(string placeGeoid) => _drawn.GetValueOrDefault(placeGeoid);

  /// <summary>The same features, for a caller that cannot wait: the backend read is awaited here.</summary>
  public IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom) =>
    FeaturesInAsync(viewport, zoom, CancellationToken.None).GetAwaiter().GetResult();

  public async Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken)
  {
    // Below the minimum zoom no query runs at all, so zoomed-out maps cost nothing.
    if (zoom < MinZoom) return [];

    // At most Limit places come back per viewport, so a dense box may show only part of its
    // places.
    var found = await _cities.InBoxAsync(viewport.South, viewport.West, viewport.North, viewport.East, Limit, cancellationToken).ConfigureAwait(false);
    var features = new List<MapFeature>(found.Count);
    foreach (var c in found)
    {
      // Entries are overwritten by geoid and never removed, so the tap lookup holds every place
      // drawn so far, not only the current viewport.
      _drawn[c.PlaceGeoid] = c;
      features.Add(Feature(c));
    }
    return features;
  }

  /// <summary>The dot a record is drawn as.</summary>
  public PointFeature Feature(ServiceAreaCity c)
  {
    ArgumentNullException.ThrowIfNull(c);

    // Inside and Excluded are read at draw time; replacing them changes dots only when features
    // are fetched again.
    var inside = Inside.TryGetValue(c.PlaceGeoid, out var cities);
    var excluded = Excluded.Contains(c.PlaceGeoid);
    // Exclusion wins over coverage: a place in both reads "excluded" and gets the excluded tone.
    var status = excluded ? "excluded" : inside ? "in your service area · " + string.Join(" · ", cities!) : "not in your service area";

    return new PointFeature(c.PlaceGeoid, "city", new(c.Latitude, c.Longitude), c.IsCdp ? PinGlyph.Town : PinGlyph.City)
    {
      Label = c.Name,
      Tooltip = $"{c.Label}{(c.IsCdp ? " · CDP" : "")} · {status}",
      Tone = excluded ? MapTone.Excluded : inside ? MapTone.Inside : MapTone.Muted,
      Fields =
      [
        new MapField("City", c.Label, false),
        new MapField("County", c.County.Length == 0 ? "—" : c.County, false),
        new MapField("Market", c.CbsaTitle.Length == 0 ? "—" : c.CbsaTitle, false),
        new MapField("Service area", excluded ? "Excluded" : inside ? string.Join(", ", cities!) : "No", false),
      ],
    };
  }
}
