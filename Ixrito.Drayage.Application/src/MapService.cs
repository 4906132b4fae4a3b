/*
 * Gathers everything a map view shows: pins for ports, terminals and cities, a fact sheet for one
 * selected item, geometry features for states, counties, postal areas, buildings, roads and water,
 * the zones that hold each postal code, and records from optional road layers. Every collaborator
 * is optional, and a missing one yields an empty list, a null or a note instead of an error.
 * Building, road and water reads go through ReadAsync, which prefers pre-cut tiles at a fixed zoom
 * per set, keeps decoded tiles in a least-recently-used cache guarded by one semaphore, and fills
 * missing tiles with a single row query. State, county and postal reads go straight to the
 * geometry store. The tile cache and the two counters live on the instance and persist across
 * calls.
 */
using Ixrito.Application;

namespace Ixrito.Drayage.Application;

using GeoBounds = Ixrito.Application.GeoBounds;

public sealed class MapService
{
    /// <summary>
    /// Each source is set once by the constructor; null means the install does not compose it, and
    /// each public member checks for null before use.
    /// </summary>
    private readonly PlaceService? _places;
    private readonly ILocodeDirectory? _locodes;
    private readonly ITerminalStore? _terminals;
    private readonly CityService? _cities;
    private readonly IGeometryTiles? _geometry;
    private readonly ICityLocations? _cityLocations;
    private readonly ZoneService? _zones;
    private readonly ILowBridgeLayer? _lowBridges;
    private readonly IHazmatRouteLayer? _hazmatRoutes;
    private readonly ITruckNetworkLayer? _truckNetwork;
    private readonly IRailCrossingLayer? _railCrossings;
    private readonly ITruckParkingLayer? _truckParking;
    private readonly IWeighStationLayer? _weighStations;
    private readonly IPostalCodeDirectory? _postal;
    private readonly IMapTiles? _tileReader;

    public const string CountyCollection = "geography_tiger_county";
    public const string StateCollection = "geography_tiger_state";
    public const string StateSimplifiedCollection = "geography_tiger_state_simplified";
    public const string ZctaCollection = "geography_tiger_zcta";
    public const string CountySimplifiedCollection = "geography_tiger_county_simplified";
    public const string ZctaSimplifiedCollection = "geography_tiger_zcta_simplified";
    /// <summary>
    /// Below this zoom the simplified collections are read. For example, zoom 9 picks a simplified
    /// collection and zoom 10 picks the full one.
    /// </summary>
    public const int SimplifiedBelowZoom = 10;

    public const string BuildingCollection = "geography_fema_structure";
    public static readonly IReadOnlyList<string> BuildingFields =
        ["height_m", "occupancy", "address", "city"];

    /// <summary>
    /// Maps a collection name to a list of zoom levels. It can name RoadLocalCollection and
    /// WaterCollection before their declarations because those are constants, which the compiler
    /// fixes before any static field runs.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<int>> KeyedZooms =
        new Dictionary<string, IReadOnlyList<int>>(StringComparer.Ordinal)
        {
            [BuildingCollection] = [6, 9, 13],
            [RoadLocalCollection] = [9, 13],
            [WaterCollection] = [6, 9, 13],
        };

    /// <summary>
    /// Serves twice: BuildingsAsync returns nothing below it, and TileZoomFor uses it as the zoom
    /// at which building tiles are cut.
    /// </summary>
    public const int BuildingMinZoom = 15;

    public const string RoadPrimaryCollection = "geography_tiger_road_primary";
    public const string RoadSecondaryCollection = "geography_tiger_road_secondary";
    public const string RoadLocalCollection = "geography_tiger_road_local";
    public const string WaterCollection = "geography_tiger_area_water";
    /// <summary>
    /// Like BuildingMinZoom, each of these gates its layer and is also the tile zoom for its set.
    /// </summary>
    public const int RoadPrimaryMinZoom = 7;
    public const int RoadSecondaryMinZoom = 10;
    public const int RoadLocalMinZoom = 13;
    public const int WaterMinZoom = 9;

    /// <summary>
    /// Field names passed to the geometry store when roads are read as rows, both in a plain
    /// viewport query and in the fallback for missing tiles.
    /// </summary>
    public static readonly IReadOnlyList<string> RoadFields =
        ["name", "class", "mtfcc", "rttyp"];

    public static readonly IReadOnlyList<string> WaterFields =
        ["name", "kind", "mtfcc"];

    public const string BuildingTileSet = "fema_structure";
    public const string RoadPrimaryTileSet = "tiger_road_primary";
    public const string RoadSecondaryTileSet = "tiger_road_secondary";
    public const string RoadLocalTileSet = "tiger_road_local";
    public const string WaterTileSet = "tiger_area_water";

    public static readonly IReadOnlyList<string> TileSets =
    [
        BuildingTileSet, RoadPrimaryTileSet, RoadSecondaryTileSet,
        RoadLocalTileSet, WaterTileSet,
    ];

    /// <summary>
    /// Same order as TileSets, with a prefix added; for example RoadLocalTileSet becomes
    /// "map_tile_tiger_road_local".
    /// </summary>
    public static readonly IReadOnlyList<string> TileCollections =
        [.. TileSets.Select(s => "map_tile_" + s)];

    /// <summary>
    /// Tiles of a set exist at only one zoom, whatever zoom the caller asks for. For example, local
    /// roads are always read from zoom-13 tiles. Any name outside the five sets throws.
    /// </summary>
    public static int TileZoomFor(string set) => set switch
    {
        BuildingTileSet => BuildingMinZoom,
        RoadPrimaryTileSet => RoadPrimaryMinZoom,
        RoadSecondaryTileSet => RoadSecondaryMinZoom,
        RoadLocalTileSet => RoadLocalMinZoom,
        WaterTileSet => WaterMinZoom,
        _ => throw new ArgumentException($"'{set}' is not a tiled set", nameof(set)),
    };

    /// <summary>
    /// Upper bound on cached tiles. Each entry is one tile's feature list, keyed by set and tile
    /// key.
    /// </summary>
    public const int TileCacheSize = 512;

    /// <summary>
    /// Both structures are read and changed only while _tileGate is held. The dictionary holds the
    /// features, and _tileOrder keeps each key once, least recently used first.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<GeometryFeature>> _tileCache =
        new(StringComparer.Ordinal);
    private readonly LinkedList<string> _tileOrder = new();
    /// <summary>
    /// One permit, so cache lookups and inserts from concurrent calls run one at a time.
    /// </summary>
    private readonly SemaphoreSlim _tileGate = new(1, 1);

    /// <summary>
    /// Counts fetches from the tile reader, including ones that found no tile. Cache hits are not
    /// counted.
    /// </summary>
    public int TileReads { get; private set; }

    /// <summary>
    /// Rises by one for each ReadAsync call that needed the row fallback, however many tiles were
    /// missing.
    /// </summary>
    public int RowFallbacks { get; private set; }

    /// <summary>
    /// Returns the features of one set that touch the viewport. It uses tiles when the reader has
    /// the set and rows otherwise, and removes duplicate features by Id.
    /// </summary>
    private async Task<IReadOnlyList<GeometryFeature>> ReadAsync(
        string set, string collection, IReadOnlyList<string> fields,
        GeoBounds viewport, int zoom, CancellationToken ct)
    {
        // With no geometry store this returns nothing, even if tiles exist, because the fallback
        // path needs the store.
        if (_geometry is null)
        {
            return [];
        }
        // Checked on every call. When the reader is absent or lacks the set, one plain viewport
        // query at the requested zoom answers the call.
        var tilesExist = _tileReader is not null
            && await _tileReader.HasAsync(set, ct).ConfigureAwait(false);
        if (!tilesExist)
        {
            return await _geometry.InViewportAsync(collection, viewport, zoom, fields, ct)
                .ConfigureAwait(false);
        }
        var tileZoom = TileZoomFor(set);
        // TileKey.Covering supplies the keys. The parse below reads x and y from the second and
        // third slash-separated parts of each key.
        var keys = TileKey.Covering(viewport, tileZoom);
        var tiles = new Dictionary<string, IReadOnlyList<GeometryFeature>>(StringComparer.Ordinal);
        var missing = new List<(string Key, int X, int Y)>();
        foreach (var key in keys)
        {
            // The set name is prefixed so that the same tile coordinates in different sets never
            // share an entry.
            var cacheKey = set + "|" + key;
            var cached = await CachedAsync(cacheKey).ConfigureAwait(false);
            if (cached is not null)
            {
                tiles[key] = cached;
                continue;
            }
            var parts = key.Split('/');
            var (x, y) = (int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
            // The reader cannot be null here, because tilesExist was true only when the reader
            // exists.
            var tile = await _tileReader!.ReadAsync(set, tileZoom, x, y, ct)
                .ConfigureAwait(false);
            TileReads++;
            // A null tile means the set lacks that cell, so the cell is queued for the row
            // fallback instead of being cached as decoded.
            if (tile is not null)
            {
                var decoded = MapTileCodec.ToFeatures(tile);
                await PutAsync(cacheKey, decoded).ConfigureAwait(false);
                tiles[key] = decoded;
            }
            else
            {
                missing.Add((key, x, y));
            }
        }
        if (missing.Count > 0)
        {
            RowFallbacks++;
            // Takes one bounding box over all missing tiles so that a single query serves them
            // all. For example, missing tiles at x=10 and x=12 in one row give a box spanning 10
            // to 12, so it also covers tile 11, and the per-tile filter below drops the extra
            // rows.
            var hull = new GeoBounds(
                missing.Min(m => MapTileCodec.Bounds(tileZoom, m.X, m.Y).West),
                missing.Min(m => MapTileCodec.Bounds(tileZoom, m.X, m.Y).South),
                missing.Max(m => MapTileCodec.Bounds(tileZoom, m.X, m.Y).East),
                missing.Max(m => MapTileCodec.Bounds(tileZoom, m.X, m.Y).North));
            // The query runs at the caller's zoom, not the tile zoom.
            var fallback = await _geometry.InViewportAsync(collection, hull, zoom, fields, ct)
                .ConfigureAwait(false);
            foreach (var (key, x, y) in missing)
            {
                var bounds = MapTileCodec.Bounds(tileZoom, x, y);
                // A feature that crosses a tile edge lands in every tile it touches; the merge
                // below keeps it once.
                var inTile = fallback.Where(r => bounds.Intersects(r.Bounds)).ToList();
                // Even an empty list is cached, so later calls treat this cell as a hit and
                // neither read the tile nor query rows for it until it is evicted. The cached rows
                // were fetched at this call's zoom, and later calls reuse them whatever zoom they
                // ask for.
                await PutAsync(set + "|" + key, inTile).ConfigureAwait(false);
                tiles[key] = inTile;
            }
        }
        // Walks the keys in Covering order and keeps each feature the first time its Id appears,
        // provided its bounds meet the viewport. Every key has an entry in tiles by now, from the
        // cache, a decoded tile or the fallback.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var found = new List<GeometryFeature>();
        foreach (var key in keys)
        {
            foreach (var feature in tiles[key])
            {
                if (viewport.Intersects(feature.Bounds) && seen.Add(feature.Id))
                {
                    found.Add(feature);
                }
            }
        }
        return found;
    }

    /// <summary>
    /// On a hit, moves the key to the end of _tileOrder, marking it most recently used. On a miss
    /// it returns null without changing anything. The wait takes no cancellation token.
    /// </summary>
    private async Task<IReadOnlyList<GeometryFeature>?> CachedAsync(string key)
    {
        await _tileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_tileCache.TryGetValue(key, out var features))
            {
                return null;
            }
            _tileOrder.Remove(key);
            _tileOrder.AddLast(key);
            return features;
        }
        finally
        {
            _tileGate.Release();
        }
    }

    /// <summary>
    /// Inserts or overwrites an entry, then evicts from the front of _tileOrder until at most
    /// TileCacheSize remain. For example, a 513th distinct key evicts the least recently used one.
    /// </summary>
    private async Task PutAsync(string key, IReadOnlyList<GeometryFeature> features)
    {
        await _tileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _tileCache[key] = features;
            // Removing before AddLast keeps each key once in _tileOrder, so its count matches the
            // dictionary and eviction removes real entries.
            _tileOrder.Remove(key);
            _tileOrder.AddLast(key);
            while (_tileOrder.Count > TileCacheSize)
            {
                var oldest = _tileOrder.First!.Value;
                _tileOrder.RemoveFirst();
                _tileCache.Remove(oldest);
            }
        }
        finally
        {
            _tileGate.Release();
        }
    }

    /// <summary>
    /// Every source defaults to null, so callers pass only the sources their install has; mapTiles
    /// becomes the tile reader.
    /// </summary>
    public MapService(
        PlaceService? places = null,
        ILocodeDirectory? locodes = null,
        ITerminalStore? terminals = null,
        CityService? cities = null,
        ICityLocations? cityLocations = null,
        ZoneService? zones = null,
        IGeometryTiles? geometry = null,
        ILowBridgeLayer? lowBridges = null,
        IHazmatRouteLayer? hazmatRoutes = null,
        ITruckNetworkLayer? truckNetwork = null,
        IRailCrossingLayer? railCrossings = null,
        ITruckParkingLayer? truckParking = null,
        IWeighStationLayer? weighStations = null,
        IPostalCodeDirectory? postal = null,
        IMapTiles? mapTiles = null)
    {
        _places = places;
        _locodes = locodes;
        _terminals = terminals;
        _cities = cities;
        _cityLocations = cityLocations;
        _zones = zones;
        _geometry = geometry;
        _lowBridges = lowBridges;
        _hazmatRoutes = hazmatRoutes;
        _truckNetwork = truckNetwork;
        _railCrossings = railCrossings;
        _truckParking = truckParking;
        _weighStations = weighStations;
        _postal = postal;
        _tileReader = mapTiles;
    }

    /// <summary>
    /// For example, zoom 9 gives CountySimplifiedCollection and zoom 12 gives CountyCollection.
    /// </summary>
    public static string CountyCollectionFor(int zoom) =>
        zoom >= SimplifiedBelowZoom ? CountyCollection : CountySimplifiedCollection;

    public static string StateCollectionFor(int zoom) =>
        zoom >= SimplifiedBelowZoom ? StateCollection : StateSimplifiedCollection;

    public static string ZctaCollectionFor(int zoom) =>
        zoom >= SimplifiedBelowZoom ? ZctaCollection : ZctaSimplifiedCollection;

    /// <summary>
    /// Can be true while no city pins are produced, because PinsAsync also needs the city locations
    /// source for city pins.
    /// </summary>
    public bool HasPins => _places is not null || _terminals is not null || _cities is not null;

    /// <summary>
    /// The postal directory, zones and tile reader do not count toward this.
    /// </summary>
    public bool HasLayers =>
        _geometry is not null || _lowBridges is not null || _hazmatRoutes is not null ||
        _truckNetwork is not null || _railCrossings is not null || _truckParking is not null ||
        _weighStations is not null;

    /// <summary>
    /// Lists only the kinds whose layer is present, in a fixed order. Each string matches a case
    /// accepted by RoadLayerAsync.
    /// </summary>
    public IReadOnlyList<string> RoadLayerKinds =>
    [
        .. (_lowBridges is null ? [] : new[] { "bridge" }),
        .. (_hazmatRoutes is null ? [] : new[] { "hazmat" }),
        .. (_truckNetwork is null ? [] : new[] { "truck_network" }),
        .. (_railCrossings is null ? [] : new[] { "rail_crossing" }),
        .. (_truckParking is null ? [] : new[] { "truck_parking" }),
        .. (_weighStations is null ? [] : new[] { "weigh_station" }),
    ];

    /// <summary>
    /// Terminals are placed first because port placement reuses their pins. Missing coordinates
    /// become notes, not errors.
    /// </summary>
    public async Task<MapPins> PinsAsync(CancellationToken ct = default)
    {
        var notes = new List<string>();

        var terminalPins = new List<TerminalPin>();
        if (_terminals is not null)
        {
            var unplaced = new List<string>();
            foreach (var terminal in await _terminals.ListAsync(ct).ConfigureAwait(false))
            {
                // A terminal is pinned only when both latitude and longitude are present;
                // otherwise its name goes into the note.
                if (terminal is { Latitude: { } lat, Longitude: { } lon })
                {
                    terminalPins.Add(new TerminalPin(
                        terminal.Id, terminal.Name, terminal.PortLocode, terminal.Firms, lat, lon));
                }
                else
                {
                    unplaced.Add(terminal.Name);
                }
            }
            if (unplaced.Count > 0)
            {
                // For example, two unplaced terminals A and B give "2 terminals not pinned: no
                // coordinates recorded for A, B."
                notes.Add($"{Count(unplaced.Count, "terminal", "terminals")} not pinned: " +
                    $"no coordinates recorded for {string.Join(", ", unplaced)}.");
            }
        }

        var ports = new List<PortPin>();
        if (_places is not null)
        {
            var pending = new List<Place>();
            foreach (var place in await _places.ListAsync(ct).ConfigureAwait(false))
            {
                // LOCODEs are matched ignoring case. Placement tries, in order, the terminals'
                // average point, then the LOCODE entry, then the city set, and the PlacedBy field
                // records which one was used.
                var alongside = terminalPins.Where(t =>
                    string.Equals(t.PortLocode, place.Locode, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // The pin sits at the plain mean of the terminals' points. For example, terminals
                // at latitudes 33.7 and 33.8 place the port at 33.75.
                if (alongside.Count > 0)
                {
                    ports.Add(new PortPin(place.Locode, place.Name,
                        alongside.Average(t => t.Latitude), alongside.Average(t => t.Longitude),
                        PlacedBy: "terminals"));
                    continue;
                }
                // One directory lookup per place that no terminal placed.
                var entry = _locodes is null
                    ? null
                    : await _locodes.FindAsync(place.Locode, ct).ConfigureAwait(false);
                if (entry is { Latitude: { } lat, Longitude: { } lon })
                {
                    ports.Add(new PortPin(place.Locode, place.Name, lat, lon, PlacedBy: "locode"));
                }
                else
                {
                    pending.Add(place);
                }
            }
            var unplaced = new List<string>();
            if (pending.Count > 0)
            {
                // The places still unplaced are located in one batch call and matched by LOCODE
                // through the returned dictionary.
                var located = _cityLocations is null
                    ? new Dictionary<string, CityLocation>(StringComparer.OrdinalIgnoreCase)
                    : await _cityLocations.LocateByLocodeAsync([.. pending.Select(p => p.Locode)], ct)
                        .ConfigureAwait(false);
                foreach (var place in pending)
                {
                    if (located.TryGetValue(place.Locode, out var at))
                    {
                        ports.Add(new PortPin(place.Locode, place.Name,
                            at.Latitude, at.Longitude, PlacedBy: "city"));
                    }
                    else
                    {
                        unplaced.Add(place.Locode);
                    }
                }
            }
            if (unplaced.Count > 0)
            {
                notes.Add($"{Count(unplaced.Count, "place", "places")} not pinned: neither the LOCODE " +
                    $"list nor the city set has a point for {string.Join(", ", unplaced)}.");
            }
        }

        var cityPins = new List<CityPin>();
        // City pins need both the city list and the locations; without either, no city pins and no
        // note are produced.
        if (_cities is not null && _cityLocations is not null)
        {
            CityListing listing;
            try
            {
                listing = await _cities.ListAsync(ct).ConfigureAwait(false);
            }
            catch (PostalCodeDirectoryUnavailableException unavailable)
            {
                listing = CityListing.Empty(unavailable.Message);
            }
            if (listing.Note is { Length: > 0 } note)
            {
                notes.Add(note);
            }
            // Drops excluded rows and rows without a place GEOID, then removes duplicate GEOIDs by
            // ordinal comparison before the lookup.
            var geoids = listing.Rows
                .Where(c => !c.Excluded && c.City.PlaceGeoid.Length > 0)
                .Select(c => c.City.PlaceGeoid)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (geoids.Count > 0)
            {
                // Pins come only from what LocateAsync returns; GEOIDs it cannot locate are
                // dropped without a note.
                foreach (var at in await _cityLocations.LocateAsync(geoids, ct).ConfigureAwait(false))
                {
                    cityPins.Add(new CityPin(
                        at.PlaceGeoid, at.Name, at.State, at.Latitude, at.Longitude, at.IsCdp));
                }
            }
        }

        return new MapPins(ports, terminalPins, cityPins, notes);
    }

    /// <summary>
    /// Throws on a blank kind or id. It returns null for an unknown kind, an absent source or an id
    /// that is not found. "zcta" and "postal" give the same result.
    /// </summary>
    public async Task<MapSelection?> DescribeAsync(
        string kind, string id, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        switch (kind)
        {
            case "port":
            {
                if (_places is null)
                {
                    return null;
                }
                var place = await _places.GetAsync(id, ct).ConfigureAwait(false);
                if (place is null)
                {
                    return null;
                }
                var facts = new List<MapSelectionFact>
                {
                    new("LOCODE", place.Locode),
                    new("Name", place.Name),
                    new("Kind", PlaceFacts.KindLabel(place.Kind)),
                };
                if (place.Authority.Length > 0)
                {
                    facts.Add(new MapSelectionFact("Authority", place.Authority));
                }
                if (place.Country.Length > 0)
                {
                    facts.Add(new MapSelectionFact("Country", place.Country));
                }
                if (place.TimeZone.Length > 0)
                {
                    facts.Add(new MapSelectionFact("Time zone", place.TimeZone));
                }
                if (_terminals is not null)
                {
                    // The terminals of the port are matched by LOCODE ignoring case and sorted by
                    // name, each shown with its FIRMS code in front when it has one.
                    var alongside = (await _terminals.ListAsync(ct).ConfigureAwait(false))
                        .Where(t => string.Equals(t.PortLocode, place.Locode, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(t => t.Name, StringComparer.Ordinal)
                        .ToList();
                    facts.Add(new MapSelectionFact("Terminals", alongside.Count == 0
                        ? "none in your list"
                        : string.Join(", ", alongside.Select(t =>
                            t.Firms.Length > 0 ? $"{t.Firms} {t.Name}" : t.Name))));
                }
                return new MapSelection(kind, place.ComposedLabel, facts);
            }
            case "terminal":
            {
                if (_terminals is null)
                {
                    return null;
                }
                // Reads the whole terminal list and matches the id exactly.
                var terminal = (await _terminals.ListAsync(ct).ConfigureAwait(false))
                    .FirstOrDefault(t => t.Id == id);
                if (terminal is null)
                {
                    return null;
                }
                return new MapSelection(kind, terminal.Name, new[]
                {
                    new MapSelectionFact("Terminal", terminal.Name),
                    new MapSelectionFact("FIRMS", terminal.Firms.Length > 0 ? terminal.Firms : "—"),
                    new MapSelectionFact("Port", terminal.PortLocode.Length > 0 ? terminal.PortLocode : "—"),
                    new MapSelectionFact("Operator", terminal.OperatorOrganizationId),
                });
            }
            case "zcta":
            case "postal":
            {
                var facts = new List<MapSelectionFact> { new("Postal code", id) };
                if (_postal is not null)
                {
                    try
                    {
                        // The country is always "US". A null result reads "no city owns it", and
                        // an unavailable directory puts its message in the City fact.
                        var owning = await _postal.CityOfCodeAsync(id, "US", ct)
                            .ConfigureAwait(false);
                        facts.Add(new MapSelectionFact("City", owning is null
                            ? "no city owns it"
                            : $"{owning.City}, {owning.State}"));
                    }
                    catch (PostalCodeDirectoryUnavailableException unavailable)
                    {
                        facts.Add(new MapSelectionFact("City", unavailable.Message));
                    }
                }
                // Builds the full postal-to-zone map and then looks up this one code; an absent
                // code reads "no zone".
                var held = (await ZoneHoldingsAsync(ct).ConfigureAwait(false))
                    .GetValueOrDefault(id);
                facts.Add(new MapSelectionFact("Held by",
                    held is { Count: > 0 }
                        ? string.Join(", ", held.Select(h => h.ZoneName))
                        : "no zone"));
                return new MapSelection("postal", $"ZCTA {id}", facts);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Not tiled and not gated by zoom. Only the "state" field is requested, while counties and
    /// postal areas use the overload without a field list.
    /// </summary>
    public Task<IReadOnlyList<GeometryFeature>> StatesAsync(
        GeoBounds viewport, int zoom, CancellationToken ct = default) =>
        _geometry is null
            ? Task.FromResult<IReadOnlyList<GeometryFeature>>([])
            : _geometry.InViewportAsync(StateCollectionFor(zoom),
                viewport, zoom, ["state"], ct);

    public Task<IReadOnlyList<GeometryFeature>> CountiesAsync(
        GeoBounds viewport, int zoom, CancellationToken ct = default) =>
        _geometry is null
            ? Task.FromResult<IReadOnlyList<GeometryFeature>>([])
            : _geometry.InViewportAsync(CountyCollectionFor(zoom), viewport, zoom, ct);

    /// <summary>
    /// Below BuildingMinZoom, or without a geometry store, this returns an empty list without
    /// touching the cache.
    /// </summary>
    public Task<IReadOnlyList<GeometryFeature>> BuildingsAsync(
        GeoBounds viewport, int zoom, CancellationToken ct = default) =>
        _geometry is not null && zoom >= BuildingMinZoom
            ? ReadAsync(BuildingTileSet, BuildingCollection, BuildingFields, viewport, zoom, ct)
            : Task.FromResult<IReadOnlyList<GeometryFeature>>([]);

    public Task<IReadOnlyList<GeometryFeature>> RoadsAsync(
        string roadClass, GeoBounds viewport, int zoom, CancellationToken ct = default)
    {
        // An unknown class maps to int.MaxValue, so the zoom test below fails and the result is
        // empty instead of an error.
        var (collection, tileSet, minZoom) = roadClass switch
        {
            "primary" => ((string?)RoadPrimaryCollection, (string?)RoadPrimaryTileSet, RoadPrimaryMinZoom),
            "secondary" => ((string?)RoadSecondaryCollection, (string?)RoadSecondaryTileSet, RoadSecondaryMinZoom),
            "local" => ((string?)RoadLocalCollection, (string?)RoadLocalTileSet, RoadLocalMinZoom),
            _ => ((string?)null, (string?)null, int.MaxValue),
        };
        return _geometry is not null && collection is not null && tileSet is not null && zoom >= minZoom
            ? ReadAsync(tileSet, collection, RoadFields, viewport, zoom, ct)
            : Task.FromResult<IReadOnlyList<GeometryFeature>>([]);
    }

    public Task<IReadOnlyList<GeometryFeature>> WaterAsync(
        GeoBounds viewport, int zoom, CancellationToken ct = default) =>
        _geometry is not null && zoom >= WaterMinZoom
            ? ReadAsync(WaterTileSet, WaterCollection, WaterFields, viewport, zoom, ct)
            : Task.FromResult<IReadOnlyList<GeometryFeature>>([]);

    public Task<IReadOnlyList<GeometryFeature>> ZctasAsync(
        GeoBounds viewport, int zoom, CancellationToken ct = default) =>
        _geometry is null
            ? Task.FromResult<IReadOnlyList<GeometryFeature>>([])
            : _geometry.InViewportAsync(ZctaCollectionFor(zoom), viewport, zoom, ct);

    /// <summary>
    /// Inverts zone memberships into a map from postal code to the zones that hold it. A zone
    /// appears once for each membership row, so a code listed twice in one zone yields two entries.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<ZoneHolding>>> ZoneHoldingsAsync(
        CancellationToken ct = default)
    {
        var held = new Dictionary<string, List<ZoneHolding>>(StringComparer.Ordinal);
        if (_zones is null)
        {
            // Without zones the result is an empty map rather than null.
            return held.ToDictionary(k => k.Key, v => (IReadOnlyList<ZoneHolding>)v.Value,
                StringComparer.Ordinal);
        }
        foreach (var row in (await _zones.ListAsync(ct).ConfigureAwait(false)).Rows)
        {
            foreach (var membership in row.Codes)
            {
                if (!held.TryGetValue(membership.PostalCode, out var owners))
                {
                    held[membership.PostalCode] = owners = [];
                }
                owners.Add(new ZoneHolding(row.Zone.Id, row.Zone.Name));
            }
        }
        return held.ToDictionary(k => k.Key,
            v => (IReadOnlyList<ZoneHolding>)v.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Throws on a blank kind or an unknown kind. A known kind whose layer is absent yields an
    /// empty list.
    /// </summary>
    public async Task<IReadOnlyList<RoadFeature>> RoadLayerAsync(
        string kind, GeoBounds viewport, int zoom, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        // Captures viewport, zoom and ct so that each case below passes only its layer.
        async Task<IReadOnlyList<T>> In<T>(IRoadLayer<T>? layer) where T : IRoadLayerRecord
            => layer is null
                ? Array.Empty<T>()
                : await layer.InViewportAsync(viewport, zoom, ct).ConfigureAwait(false);
        // A switch runs only the matching arm, so an unknown kind throws before any layer is
        // queried.
        return kind switch
        {
            "bridge" => Project(await In(_lowBridges).ConfigureAwait(false)),
            "hazmat" => Project(await In(_hazmatRoutes).ConfigureAwait(false)),
            "truck_network" => Project(await In(_truckNetwork).ConfigureAwait(false)),
            "rail_crossing" => Project(await In(_railCrossings).ConfigureAwait(false)),
            "truck_parking" => Project(await In(_truckParking).ConfigureAwait(false)),
            "weigh_station" => Project(await In(_weighStations).ConfigureAwait(false)),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a road layer kind."),
        };
    }

    /// <summary>
    /// Projects each record to its Feature in order and copies the result into a new list.
    /// </summary>
    internal static IReadOnlyList<RoadFeature> Project<T>(IReadOnlyList<T> rows)
        where T : IRoadLayerRecord
        => rows.Select(r => r.Feature).ToList();

    /// <summary>
    /// For example, Count(1, "place", "places") gives "1 place" and Count(3, ...) gives "3 places";
    /// zero takes the plural form.
    /// </summary>
    private static string Count(int n, string one, string many)
        => $"{n} {(n == 1 ? one : many)}";

    public const string NoPlaces =
        "No places to pin: this install composes no places store.";

    /// <summary>
    /// Names counties, zone cells and road layers as the reads that need the reference database.
    /// </summary>
    public const string NoReference =
        "No layers: this install composes no reference database, so counties, " +
        "zone cells and road layers cannot be read.";

    public const string NoPorts =
        "No ports yet. Add a port from the catalogue; the map opens on your ports.";
}
