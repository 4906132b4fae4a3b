/*
 * Rectangular bounds whose intersection test counts touching edges as overlapping, because every
 * comparison is inclusive.
 */
namespace Ixrito.Application;

public readonly record struct GeoBounds(double West, double South, double East, double North)
{
    public bool Intersects(GeoBounds other) =>
        West <= other.East && other.West <= East && South <= other.North && other.South <= North;
}
