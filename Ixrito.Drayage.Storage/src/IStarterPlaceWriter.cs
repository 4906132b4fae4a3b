using Ixrito.Drayage.Application;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Starter-data writer that inserts starter places into the shared <c>gd_cities5000</c> collection
/// — only those whose GeoNames id isn't already there, so it never overwrites the (much larger) live
/// dataset.
/// </summary>
internal interface IStarterPlaceWriter
{
    /// <summary>Inserts the places that don't already exist (by GeoNames id); returns how many were added.</summary>
    Task<int> AddMissingAsync(IReadOnlyList<Place> places, CancellationToken ct = default);
}
