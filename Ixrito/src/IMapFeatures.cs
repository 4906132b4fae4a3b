namespace Ixrito;

/// <summary>Anything that can answer "what is drawn inside this view?" for the map renderer.</summary>
public interface IMapFeatures
{
    /// <summary>Everything in <paramref name="viewport"/> worth drawing at this zoom.</summary>
    IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom);

    /// <summary>Everything in <paramref name="viewport"/> at <paramref name="zoom"/>, for callers that
    /// can wait.</summary>
    Task<IReadOnlyList<MapFeature>> FeaturesInAsync(GeoBounds viewport, double zoom, CancellationToken cancellationToken);
}

/// <summary>
/// A provider that answers synchronously; the asynchronous call returns the synchronous result.
/// </summary>
public abstract class SyncMapFeatures : IMapFeatures
{
    public abstract IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom);

    /// <summary>
    /// The cancellation token is never checked; the work runs synchronously before the completed
    /// task is returned.
    /// </summary>
    public Task<IReadOnlyList<MapFeature>> FeaturesInAsync(
        GeoBounds viewport, double zoom, CancellationToken cancellationToken)
        => Task.FromResult(FeaturesIn(viewport, zoom));
}

/// <summary>Fixed collection, in draw order.</summary>
public sealed class MapFeatureList : SyncMapFeatures
{
    private readonly MapFeature[] _features;

    /// <summary>
    /// Copies the input once, so later changes to the source sequence never alter the list or its
    /// draw order.
    /// </summary>
    public MapFeatureList(IEnumerable<MapFeature> features) => _features = features.ToArray();

    public IReadOnlyList<MapFeature> All => _features;

    /// <summary>
    /// Zoom is ignored here; filtering is by bounds overlap only, and the result keeps draw order
    /// in a fresh array.
    /// </summary>
    public override IReadOnlyList<MapFeature> FeaturesIn(GeoBounds viewport, double zoom)
        => _features.Where(f => f.Bounds.Intersects(viewport)).ToArray();
}
