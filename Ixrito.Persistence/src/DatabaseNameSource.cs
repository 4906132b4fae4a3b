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
    /// <summary>The caller named the database itself (an argument or its own setting).</summary>
    CallerOverride = 4,

    // Names the modules use for the same sources.
    EnvironmentVariable = PerModule,
    PerProduct = Product,
    Derived = Default,
    Configured = CallerOverride,
    RecordStore = CallerOverride,
    ConnectionStringOrDefault = CallerOverride,
}
