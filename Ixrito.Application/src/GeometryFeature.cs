/*
 * Named feature holding its bounds, plus geometry and optional properties as raw JSON text.
 */
namespace Ixrito.Application;

public sealed record GeometryFeature(
    string Id,
    string Name,
    GeoBounds Bounds,
    string GeometryJson,
    string? PropertiesJson = null);
