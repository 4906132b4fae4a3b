namespace Ixrito.Drayage.Application;

/// <summary>Shows the size of one yard block.</summary>
/// <param name="Block">The block.</param>
/// <param name="Positions">Positions the block holds.</param>
public sealed record YardBlockSize(YardBlock Block, int Positions);
