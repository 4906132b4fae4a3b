using System.Globalization;
using System.Net;
using System.Net.Http;
using SkiaSharp;

namespace Ixrito;

/// <summary>
/// The national-map aerial imagery: the United States Geological Survey's
/// <b>USGSNAIPPlus</b> image service, serving the NAIP scenes deep into their
/// zoom levels.
/// <para>
/// Down to its sixteenth level, the basemap cache at
/// <c>basemap.nationalmap.gov/USGSImageryOnly</c> answers with its own
/// Web Mercator tiles; deeper than that, tiles are exported straight off the
/// <c>ImageServer</c>, and the two meet at that seam.
/// </para>
/// <para>
/// Concurrency is declared at 12, against a Fair-Use ceiling of 15 per host.
/// A 429 or 503 surfaces as an exception.
/// </para>
/// </summary>
public sealed class UsgsImageryTileSource : ITileSource
{
    /// <summary>The image service the deeper tiles are exported from.</summary>
    public const string DefaultEndpoint =
        "https://imagery.nationalmap.gov/arcgis/rest/services/USGSNAIPPlus/ImageServer/";

    /// <summary>The earlier national aerial cache, in Web Mercator, which serves only to its own sixteenth level.</summary>
    public const string DefaultCacheEndpoint =
        "https://basemap.nationalmap.gov/arcgis/rest/services/USGSImageryOnly/MapServer/tile/";

    /// <summary>The deepest level the cache holds; deeper than it, the export alone carries the imagery.</summary>
    public const int CacheDeepestZoom = 16;

    /// <summary>
    /// The declared parallel fetches - under the Fair-Use ceiling of 15 per
    /// host.
    /// </summary>
    public const int Concurrency = 12;

    /// <summary>
    /// What this service must be credited as beside it: the data owner first,
    /// the imagery programme second.
    /// </summary>
    public const string Credit = "USGS National Map · NAIP";

    /// <summary>The identifier this source goes by.</summary>
    public const string SourceId = "usgs-aerials-2";

    /// <summary>
    /// How false-coloured a decoded tile may be before it is fetched once
    /// more. The export may answer 4-band aerials as colour infrared -
    /// vegetation comes back red.
    /// </summary>
    public const double FalseColourThreshold = 0.1;

    /// <summary>Fetches tried in all when a tile decodes false-coloured: the first, and this many more.</summary>
    public const int FalseColourRetries = 2;

    /// <summary>The deepest level served.</summary>
    public const int DeepestZoom = 19;

    /// <summary>Half the circumference of the Web Mercator projection in metres, whence the tile's metres are measured.</summary>
    private const double OriginShift = 20037508.342789244;

    private readonly HttpClient _http;

    public UsgsImageryTileSource(HttpClient http, string endpoint = DefaultEndpoint, string cacheEndpoint = DefaultCacheEndpoint)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentException.ThrowIfNullOrWhiteSpace(endpoint);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheEndpoint);
        _http = http;
        Endpoint = endpoint.EndsWith('/') ? endpoint : endpoint + "/";
        CacheEndpoint = cacheEndpoint.EndsWith('/') ? cacheEndpoint : cacheEndpoint + "/";
    }

    public string Endpoint { get; }
    public string CacheEndpoint { get; }
    public string Id => SourceId;
    public string Attribution => Credit;
    public int MinZoom => 0;
    public int MaxZoom => DeepestZoom;
    public int MaxConcurrentFetches => Concurrency;

    /// <summary>
    /// The URL of a tile. Down to <see cref="CacheDeepestZoom"/> it is the
    /// cache's own tile; deeper, the export is asked for the tile's extent in
    /// Web Mercator (3857) - its corners computed from its indices - as a
    /// 256 by 256 pixel image.
    /// </summary>
    public Uri TileUri(TileCoord tile)
    {
        if (tile.Z <= CacheDeepestZoom)
        {
            // The cache's own pyramid.
            return new Uri(string.Create(
                CultureInfo.InvariantCulture, $"{CacheEndpoint}{tile.Z}/{tile.Y}/{tile.X}"));
        }

        // Tile edge in metres: the full map width split into 2^Z tiles. At zoom 17 that is
        // 40075016.69 / 131072, about 305.75 m. Z never exceeds 30 here, since the cache branch
        // takes every level up to 16 and the shift needs Z below 31.
        double width = 2 * OriginShift / (1 << tile.Z);
        // X counts eastwards from the map's western edge at -OriginShift.
        double left = -OriginShift + (tile.X * width);
        // Y counts southwards from the northern edge, so top is the larger northing and the bbox
        // below is written minimum first, maximum second.
        double top = OriginShift - (tile.Y * width);
        return new Uri(string.Create(
            CultureInfo.InvariantCulture,
            // 'F3' is three decimal places with the invariant culture's point -
            // the service reads a comma as a parse error, so the comma is only
            // ever written by hand here, never by the framework.
            $"{Endpoint}exportImage?bbox={left:F3},{top - width:F3},{left + width:F3},{top:F3}&bboxSR=3857&imageSR=3857&size=256,256&format=jpgpng&f=image"));
    }

    public async Task<byte[]?> FetchAsync(TileCoord tile, CancellationToken cancellationToken)
    {
        var uri = TileUri(tile);
        var bytes = await FetchOnceAsync(uri, tile, cancellationToken).ConfigureAwait(false);
        // A null first answer is returned at once, with no retry, because an empty range is the
        // map's edge.
        if (bytes is null || tile.Z <= CacheDeepestZoom)
        {
            // Nothing to judge on a cached level: those are another service's
            // answers.
            return bytes;
        }

        // The export may answer 4-band aerials as colour infrared, vegetation
        // rendering red - so a download that decodes that way is fetched
        // again, and whichever download decodes least false-coloured is kept.
        var share = FalseColourShare(bytes);
        // The loop stops early once a download falls to the threshold or below. At most 1 +
        // FalseColourRetries requests are made, so three in all.
        for (var attempt = 1; attempt <= FalseColourRetries && share > FalseColourThreshold; attempt++)
        {
            // The extra query value gives each retry a distinct URL, so a cache keyed on the URL
            // cannot answer with the same bytes again.
            var again = await FetchOnceAsync(new Uri($"{uri}&attempt={attempt}"), tile, cancellationToken).ConfigureAwait(false);
            if (again is null)
            {
                // A retry that comes back empty is skipped, and the earlier download stays the
                // best so far.
                continue;
            }

            var betterShare = FalseColourShare(again);
            // The comparison is strict, so on a tie the earlier download is kept.
            if (betterShare < share)
            {
                bytes = again;
                share = betterShare;
            }
        }

        return bytes;
    }

    /// <summary>
    /// The share of a decoded tile that is false-coloured - strongly red.
    /// Sampled on a grid four pixels apart, skipping transparent pixels.
    /// Anything that will not decode reads as zero.
    /// </summary>
    public static double FalseColourShare(byte[] encoded)
    {
        using var bitmap = SKBitmap.Decode(encoded);
        // A zero result never triggers a retry, so an image that will not decode is accepted as it
        // stands.
        if (bitmap is null || bitmap.Width == 0 || bitmap.Height == 0)
        {
            return 0;
        }

        // On a 256 by 256 tile this samples 64 by 64, which is 4096 pixels.
        const int step = 4;
        var wrong = 0;
        var drawn = 0;
        for (var y = 0; y < bitmap.Height; y += step)
        {
            for (var x = 0; x < bitmap.Width; x += step)
            {
                var pixel = bitmap.GetPixel(x, y);
                // Fully transparent pixels are left out of both counts, so an edge tile that is
                // mostly empty is judged only on its drawn part.
                if (pixel.Alpha == 0)
                {
                    continue;
                }

                drawn++;
                // A pixel counts as red only when red leads both green and blue by more than 60 of
                // 255.
                if (pixel.Red > pixel.Green + 60 && pixel.Red > pixel.Blue + 60)
                {
                    wrong++;
                }
            }
        }

        // An all-transparent tile has no drawn samples and reads as zero, not as a division by
        // zero.
        return drawn == 0 ? 0 : (double)wrong / drawn;
    }

    private async Task<byte[]?> FetchOnceAsync(Uri uri, TileCoord tile, CancellationToken cancellationToken)
    {
        // Only the headers are awaited here, so the status can be checked before the body is read.
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);

        // The service does not invent finer detail past the imagery's own
        // resolution; beyond it the range is empty, the server answers no
        // content, and that is the map's edge, not a failure.
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound)
        {
            return null;
        }

        // Any other failure status, 429 and 503 included, is thrown to the caller.
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        // An empty 200 body is treated the same as no content.
        if (bytes.Length == 0)
        {
            return null;
        }

        // A service that fails says why in an HTML page; a tile must never be
        // cached on someone else's error message.
        var media = response.Content.Headers.ContentType?.MediaType;
        // A response with no Content-Type header is let through as it is.
        if (media is not null && !media.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpRequestException(
                $"USGS answered tile {tile} with {media}, not an image: {System.Text.Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 200))}");
        }

        return bytes;
    }
}
