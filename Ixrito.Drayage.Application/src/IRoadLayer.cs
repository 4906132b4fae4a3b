using Ixrito.Application;

namespace Ixrito.Drayage.Application;

using GeoBounds = Ixrito.Application.GeoBounds;

/// <summary>
/// A geographic store that can be drawn: every record carries a point or a
/// line, and the layer answers by viewport.
/// </summary>
public interface IRoadLayer<TRecord> where TRecord : IRoadLayerRecord
{
    /// <summary>
    /// The zoom travels with the viewport, so an answer can depend on scale as well as area.
    /// </summary>
    Task<IReadOnlyList<TRecord>> InViewportAsync(GeoBounds viewport, int zoom, CancellationToken ct = default);
}

/// <summary>Carries the feature the layer draws, as it is stored and as a
/// viewport query returns it.</summary>
public interface IRoadLayerRecord { RoadFeature Feature { get; } }
