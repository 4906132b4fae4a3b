using Ixrito.Application;

namespace Ixrito.Drayage.Storage;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>
/// Bbox-filtered reads of the <c>pl_raw_roads</c> collections (one collection per country).
/// </summary>
internal interface IRoadRows
{
    /// <summary>
    /// Reads one country's road collection, limited to roads inside the viewport bounds at the
    /// given zoom, projected to fields.
    /// </summary>
    Task<IReadOnlyList<RoadRow>> InViewportAsync(string collection, GeoBounds viewport, int zoom,
        IReadOnlyList<string> fields, CancellationToken ct);
}
