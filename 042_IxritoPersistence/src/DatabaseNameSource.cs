namespace Ixrito.Persistence;

/// <summary>Where a module's database name came from.</summary>
public enum DatabaseNameSource
{
    /// <summary>
    /// Values are explicit, so reordering the members leaves each number unchanged.
    /// </summary>
    PerModule = 0,
    Shared = 1,
    Product = 2,
    Default = 3,
}
