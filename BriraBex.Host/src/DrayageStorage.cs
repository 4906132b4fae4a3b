using BriraBex.Application;
using Ixrito.Persistence;

namespace BriraBex;

/// <summary>
/// Where each module of this profile keeps its data: the connection the operator gave the module
/// (<see cref="DocumentConnection.Resolve"/>: <c>IXRITO_{MODULE}_MONGO</c>, then
/// <c>~/.ixrito/{module}/connection</c>, then the profile's <see cref="DocumentConnection.SharedFile"/>),
/// and otherwise this machine's own database — offline, with the reason said.
/// </summary>
public static class DrayageStorage
{
    /// <summary>The database a module with no connection of its own falls back to: this machine's.</summary>
    public const string LocalConnection = "mongodb://127.0.0.1:27017/?directConnection=true";

    /// <summary>The modules that keep a store, the drayage module first: its target is the one the
    /// footer reports.</summary>
    public static IReadOnlyList<string> StorageModules { get; } =
        ["drayage", "accounting", "chat", "administration", "datafactory", "monitor", "communications"];

    /// <summary>The store <paramref name="module"/> gets. The database is left to the module's own
    /// selection (<c>IXRITO_{MODULE}_DB</c>, product and environment), so it is empty here.</summary>
    public static StorageTarget For(string module, DrayageAppOptions options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(module);
        ArgumentNullException.ThrowIfNull(options);
        if (DocumentConnection.Resolve(module) is { } configured)
            return new StorageTarget(configured, string.Empty, Remote: !IsLocal(configured), OfflineReason: null);
        return new StorageTarget(LocalConnection, string.Empty, Remote: false,
            OfflineReason: $"no database is configured for {module} ({DocumentConnection.EnvVarFor(module)} or {DocumentConnection.SharedFile})");
    }

    /// <summary>The operator's connection for <paramref name="module"/> — null when none is configured,
    /// so that module's boot never writes into a database nobody chose.</summary>
    public static string? ComposedConnection(string module, DrayageAppOptions options) =>
        For(module, options) is { OfflineReason: null } target ? target.Connection : null;

    /// <summary>Whether every host a connection string names is this machine.</summary>
    private static bool IsLocal(string connection)
    {
        try
        {
            var url = new MongoDB.Driver.MongoUrl(connection);
            return url.Servers.All(s => s.Host is "localhost" or "127.0.0.1" or "::1" or "[::1]");
        }
        catch (MongoDB.Driver.MongoConfigurationException)
        {
            return false;
        }
    }
}
