/*
 * A tile is keyed by set name and Z, X, Y, and holds features whose geometry is stored as integer
 * coordinate pairs.
 */
namespace Ixrito.Application;

/// <summary>
/// Parts holds separate point sequences; the single Closed flag applies to all of them.
/// </summary>
public sealed record MapTileFeature(
    string Id,
    string Name,
    string? PropertiesJson,
    IReadOnlyList<IReadOnlyList<(int Ix, int Iy)>> Parts,
    bool Closed);

public sealed record MapTile(
    string Set,
    int Z,
    int X,
    int Y,
    IReadOnlyList<MapTileFeature> Features);
