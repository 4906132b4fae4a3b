namespace Ixrito.Markup;

/// <summary>
/// Declares three dependency impacts: Blocks, Cascades and Regenerates, without further behavior.
/// </summary>
public enum EntityDependencyImpact
{
    Blocks,
    Cascades,
    Regenerates,
}
