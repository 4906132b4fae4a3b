using System.Reflection;

namespace Ixrito.Chat;

/// <summary>The version line at the foot of the Advanced settings.</summary>
public static class AdvancedSettingsVersion
{
    /// <summary>
    /// This build's version, as its assembly records it, with the runtime it runs on — e.g.
    /// "Ixrito Chat 1.0.0 · .NET 10.0.0".
    /// </summary>
    public static string VersionLine()
    {
        var assembly = typeof(AdvancedSettingsVersion).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
        // The source revision the SDK appends after '+' is left out of the line.
        var plus = version.IndexOf('+');
        if (plus > 0) version = version[..plus];
        return $"Ixrito Chat {version} · .NET {Environment.Version}";
    }
}
