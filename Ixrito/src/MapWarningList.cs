/*
 * Copies the given warnings, or none when null, into a list that can be changed.
 */
namespace Ixrito;

public sealed class MapWarningList : IMapWarnings
{
    public MapWarningList(IEnumerable<MapWarning>? warnings = null) => Items = [.. warnings ?? []];
    public List<MapWarning> Items { get; }
    public IReadOnlyList<MapWarning> Warnings => Items;
}
