using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Drayage.Application;

/// <summary>A named yard over its blocks.</summary>
public sealed record Yard(string Id, string Name, string PlaceLocode, IReadOnlyList<YardBlockSize> Blocks, DateTimeOffset? ChangedAt = null)
{
    /// <summary>Every position in the yard.</summary>
    public int Positions => Blocks.Sum(b => b.Positions);

    /// <summary>The positions in one block, or 0 when the block holds none.</summary>
    public int PositionsIn(YardBlock block) => Blocks.FirstOrDefault(b => b.Block == block)?.Positions ?? 0;
}

/// <summary>
/// A container in its yard position, with the moment it was gated in.
/// </summary>
public sealed record YardPosition(string YardId, string Position, string UnitNum, YardUnitKind Kind, DateTimeOffset GatedInAt)
{
    /// <summary>
    /// Joins yard and position into one key, so yard "Y1" and position "A-03" give "Y1:A-03". The
    /// unit, kind and gate-in time are not part of it, so two records for the same position share
    /// one Id even when they hold different containers.
    /// </summary>
    public string Id => $"{YardId}:{Position}";
}

/// <summary>
/// One tile on the yard board: a position of one block, occupied or open.
/// </summary>
public sealed record YardTile(string Position, string? Unit, string? Detail, YardDot Dot, DateTimeOffset? GatedInAt, int? DaysInPosition)
{
    /// <summary>No unit in the position — null means no container.</summary>
    public bool Open => Unit is null;
}

/// <summary>One block's tiles of a yard.</summary>
public sealed record YardBlockView(YardBlock Block, IReadOnlyList<YardTile> Tiles)
{
    /// <summary>Occupied positions.</summary>
    public int Occupied => Tiles.Count(t => !t.Open);

    /// <summary>The summary line the board states over its grid.</summary>
    public string Summary => $"{Tiles.Count} {(Tiles.Count == 1 ? "position" : "positions")} · {Occupied} occupied"
        + (Block == YardBlock.B && Occupied > 0 ? " · storage accruing" : "");
}

/// <summary>The yard board: all yards, the selected yard, and its blocks.</summary>
public sealed record YardBoard(IReadOnlyList<Yard> Yards, Yard? Yard, IReadOnlyList<YardBlockView> Blocks)
{
    /// <summary>Occupied positions across the yard grid.</summary>
    public int Occupied => Blocks.Sum(b => b.Occupied);

    /// <summary>The selected yard's header line; empty when no yard is selected.</summary>
    public string Header => Yard is null
        ? ""
        : $"{Yard.Name} · {Yard.Positions} positions · {Occupied} occupied · storage accrues per day in position";
}
