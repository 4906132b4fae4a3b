namespace Ixrito.Monitor.Application;

/// <summary>
/// Marker for the monitoring module: a known type that lets the web project's assembly scanning discover this
/// project, and identifies it in diagnostics / health output.
/// </summary>
public static class MonitorModule
{
    /// <summary>
    /// Falls back to "unknown" when the assembly carries no version, so diagnostics never show an
    /// empty value.
    /// </summary>
    public static string Version =>
        typeof(MonitorModule).Assembly.GetName().Version?.ToString() ?? "unknown";
}
