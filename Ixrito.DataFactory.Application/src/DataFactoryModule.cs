namespace Ixrito.DataFactory.Application;

/// <summary>
/// Marker type for the Data Factory application layer.
/// </summary>
public static class DataFactoryModule
{
    /// <summary>
    /// Falls back to "unknown" when the assembly carries no version, so callers never get null.
    /// </summary>
    public static string Version => typeof(DataFactoryModule).Assembly.GetName().Version?.ToString() ?? "unknown";
}
