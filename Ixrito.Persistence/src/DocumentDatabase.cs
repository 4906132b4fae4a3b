using System.Collections.Concurrent;
using MongoDB.Driver;

namespace Ixrito.Persistence;

/// <summary>Opens a module's database; one client per connection string, shared by every store.</summary>
public static class DocumentDatabase
{
    private static readonly ConcurrentDictionary<string, MongoClient> Clients = new(StringComparer.Ordinal);

    /// <summary>The client settings for <paramref name="connectionString"/>, with the project's timeouts.</summary>
    public static MongoClientSettings Settings(string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var settings = MongoClientSettings.FromConnectionString(connectionString);
        settings.ServerSelectionTimeout = DocumentTimeouts.ServerSelection;
        settings.ConnectTimeout = DocumentTimeouts.Connect;
        return settings;
    }

    /// <summary>The database <paramref name="database"/> on the server <paramref name="connectionString"/> names.</summary>
    public static IMongoDatabase Connect(string connectionString, string database)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(database);
        return Clients.GetOrAdd(connectionString, c => new MongoClient(Settings(c))).GetDatabase(database);
    }
}
