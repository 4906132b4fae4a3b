namespace Ixrito.Drayage;

/// <summary>
/// The aerial-imagery source backing every map's satellite view.
/// </summary>
/// <param name="Aerials">
/// Where satellite tiles come from; <see langword="null"/> disables the
/// aerial layer entirely.
/// </param>
/// <param name="CacheDirectory">
/// On-disk tile cache; <see langword="null"/> means no cache directory.
/// </param>
public sealed record DrayageMapTiles(
	ITileSource? Aerials,
	string? CacheDirectory = null)
{
	/// <summary>
	/// No aerial layer and no tile cache.
	/// </summary>
	public static DrayageMapTiles None { get; } = new(Aerials: null);

	/// <summary>
	/// Default tile-cache subdirectory name relative to the backplane's data
	/// folder.
	/// </summary>
	public const string CacheFolder = "tiles";

	/// <summary>
	/// The default source: USGS NAIP Plus imagery, backed by the USGS
	/// ImageryOnly basemap tiles.
	/// </summary>
	/// <param name="http">Shared HTTP client.</param>
	/// <param name="dataDirectory">
	/// Optional backplane data folder for the
	/// <see cref="CacheFolder"/> tile cache; <see langword="null"/> or empty
	/// leaves the cache directory unset.
	/// </param>
	public static DrayageMapTiles Usgs(HttpClient http, string? dataDirectory) =>
		new(
			new UsgsImageryTileSource(
				http,
				"https://imagery.nationalmap.gov/arcgis/rest/services/USGSNAIPPlus/ImageServer/",
				"https://basemap.nationalmap.gov/arcgis/rest/services/USGSImageryOnly/MapServer/tile/"),
			string.IsNullOrEmpty(dataDirectory)
				? null
				: Path.Combine(dataDirectory, CacheFolder));
}
