using System.Globalization;

namespace Ixrito.Drayage.Application;

/// <summary>
/// Where containers sit between movements.
/// </summary>
public static class Yards
{
    /// <summary>
    /// Blocks without a label fall back to their enum name.
    /// </summary>
    public static string Label(YardBlock block) => block switch
    {
        YardBlock.A => "Import loaded",
        YardBlock.B => "Storage",
        YardBlock.C => "Empties",
        YardBlock.D => "Chassis and gensets",
        _ => block.ToString()
    };

    /// <summary>A single row's position id, two digits wide: <c>B-03</c>.</summary>
    public static string PositionId(YardBlock block, int n) => $"{block}-{n.ToString("00", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Anything that is not an empty ready box lands in Import loaded first and Storage after;
    /// an empty box belongs in Empties.
    /// </summary>
    public static IReadOnlyList<YardBlock> BlocksFor(ContainerStatus status) => status == ContainerStatus.EmptyReady
        ? [YardBlock.C]
        : [YardBlock.A, YardBlock.B];

    /// <summary>The first free position, checking blocks in order; null when none of them has room.</summary>
    public static string? FirstOpen(Yard yard, IReadOnlyList<YardBlock> blocks, IEnumerable<YardPosition> occupied)
    {
        // Only this yard's rows count, matched ordinally, so stored positions must be spelled
        // exactly as PositionId builds them; duplicates collapse.
        var taken = occupied.Where(p => p.YardId == yard.Id).Select(p => p.Position).ToHashSet(StringComparer.Ordinal);
        // Block order is priority: every position in the first block is tried before the next.
        foreach (var block in blocks)
            for (var n = 1; n <= yard.PositionsIn(block); n++)
            {
                // Position 3 in B gives "B-03"; from 100 up the number simply widens, as in
                // "B-100".
                var candidate = PositionId(block, n);
                if (!taken.Contains(candidate)) return candidate;
            }
        return null;
    }

    /// <summary>
    /// Needs at least one block, since only the first is named.
    /// </summary>
    public static string Full(Yard yard, IReadOnlyList<YardBlock> blocks)
        => $"Block {blocks[0]} at {yard.Name} is full. Free a position first.";
}
