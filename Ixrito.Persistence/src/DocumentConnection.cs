namespace Ixrito.Persistence;

/// <summary>
/// Where a module finds its MongoDB connection string: the module's own variable
/// (<c>IXRITO_{MODULE}_MONGO</c>), then the module's saved file (<c>~/.ixrito/{module}/connection</c>),
/// then the profile's shared file (<see cref="SharedFile"/>). An empty source falls through.
/// </summary>
public static class DocumentConnection
{
    /// <summary>The profile's connection file every module falls back to.</summary>
    public static string SharedFile => Path.Combine(Home, ".ixrito", "connection");

    /// <summary>The module's own variable: "chat" reads <c>IXRITO_CHAT_MONGO</c>.</summary>
    public static string EnvVarFor(string module) =>
        $"IXRITO_{DocumentDatabaseName.VariableKey(module)}_MONGO";

    /// <summary>The connection string for <paramref name="module"/>, or null when none is configured.</summary>
    public static string? Resolve(string module)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(module);
        if (Environment.GetEnvironmentVariable(EnvVarFor(module)) is { } env && !string.IsNullOrWhiteSpace(env))
            return env.Trim();
        return ReadFile(Path.Combine(Home, ".ixrito", module, "connection")) ?? ReadFile(SharedFile);
    }

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    // A missing, unreadable or blank file is no connection.
    private static string? ReadFile(string path)
    {
        try
        {
            return File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } saved ? saved : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
