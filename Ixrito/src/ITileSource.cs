namespace Ixrito;

/// <summary>
/// Something that serves map tiles. Where the bytes come from is the whole
/// difference between OpenStreetMap, the French IGN, NASA's imagery and a raster
/// PNG that is already on the device – and it is a question Ixrito does not
/// answer: the app holds no URLs, ships no key, and has no preference between two
/// of them. A third party sets the source, or none.
///
/// Fetching is the source's job; caching, deciding and drawing are the layer's,
/// so a source stays a one-screen class with no opinion on any of them.
/// </summary>
public interface ITileSource
{
    /// <summary>
    /// What the disk cache keys on. Sources caching under each other's ids would
    /// draw one service's tiles onto another's map.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// The notice that must stay on screen wherever this is drawn.
    /// </summary>
    string Attribution { get; }

    /// <summary>
    /// The layer clamps tile zoom between max(0, MinZoom) and max(MinZoom, MaxZoom).
    /// </summary>
    int MinZoom { get; }
    int MaxZoom { get; }

    /// <summary>
    /// The encoded image (PNG or JPEG) for one tile, or <c>null</c> when there
    /// is no tile there – outside the layer, or missing on the server. An
    /// exception is a failed fetch and is not retried until the caller asks for
    /// it again.
    /// </summary>
    Task<byte[]?> FetchAsync(TileCoord tile, CancellationToken cancellationToken);

    /// <summary>
    /// How many fetches may be in flight at once.
    /// </summary>
    int MaxConcurrentFetches => RasterTileLayer.DefaultMaxConcurrentFetches;
}

/// <summary>
/// The safe default: there is nowhere to fetch anything <em>from</em> yet.
/// The app ships no URL of its own, so until a third party sets a source
/// there is no connection and no request – to anything.
/// </summary>
public sealed class NullTileSource : ITileSource
{
    /// <summary>
    /// IsOn tests for the type, so any NullTileSource counts as no source. It also never fetches,
    /// because Draw stops before asking.
    /// </summary>
    public static NullTileSource Instance { get; } = new();

    /// <summary>
    /// Gives the disk cache a key that belongs to no real service.
    /// </summary>
    public string Id => "none";
    public string? Attribution => null;
    public int MinZoom => 0;
    public int MaxZoom => 0;
    /// <summary>
    /// Completes synchronously with no tile. The layer never calls it, because IsOn is false for
    /// this source.
    /// </summary>
    public Task<byte[]?> FetchAsync(TileCoord tile, CancellationToken cancellationToken) => Task.FromResult<byte[]?>(null);
}
