namespace Ixrito.Drayage.Application;

/// <summary>A place — one row of the yard list — with how filled it is.</summary>
public sealed record YardRow(
    Yard Yard,
    string Place,
    IReadOnlyDictionary<YardBlock, int> OccupiedBy)
{
    public int Positions => Yard.Positions;

    /// <summary>
    /// An empty map gives zero.
    /// </summary>
    public int Occupied => OccupiedBy.Values.Sum();

    /// <summary>
    /// A block missing from OccupiedBy counts as zero.
    /// </summary>
    public int OccupiedIn(YardBlock block) => OccupiedBy.GetValueOrDefault(block);
}
