namespace Ixrito.Drayage.Application;

/// <summary>A versioned, self-contained module: its own domain, application, and UI.</summary>
public static class DrayageModule
{
    /// <summary>
    /// With no assembly version this reads "unknown" rather than null.
    /// </summary>
    public static string Version => typeof(DrayageModule).Assembly.GetName().Version?.ToString() ?? "unknown";
}
