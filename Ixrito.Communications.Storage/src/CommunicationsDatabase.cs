using MongoDB.Driver;
using Ixrito.Persistence;

namespace Ixrito.Communications.Storage;

/// <summary>The communications database: an explicit name is used as given, otherwise the name is resolved
/// from <c>communications</c>.</summary>
public sealed class CommunicationsDatabase
{
    /// <summary>
    /// Not used by the constructor here, which resolves the name from "communications" when none is
    /// given.
    /// </summary>
    public const string DefaultDatabase = "ixrito_communications";

    public CommunicationsDatabase(string connectionString, string? database = null)
    {
        // An empty string is not null, so it is passed through as the name and not resolved.
        Db = DocumentDatabase.Connect(
            connectionString,
            database ?? DocumentDatabaseName.Resolve("communications"));
    }

    public IMongoDatabase Db { get; }
    /// <summary>The resolved name this instance connected to.</summary>
    public string DatabaseName => Db.DatabaseNamespace.DatabaseName;
}
