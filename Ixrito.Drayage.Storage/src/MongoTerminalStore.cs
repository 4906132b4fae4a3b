using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// <see cref="ITerminalStore"/> backed by MongoDB (<c>terminals</c> collection). The
/// <c>_id</c> is the stable terminal id. Indexed on
/// <c>operatorOrganizationId</c> and <c>name</c>.
/// </summary>
public sealed class MongoTerminalStore : ITerminalStore
{
    private const string Collection = "terminals";

    /// <summary>MongoDB database name (falls back to the resolved default for <c>drayage</c>).</summary>
    public string DatabaseName { get; }

    private readonly Lazy<IMongoCollection<TerminalDocument>> _collection;

    public MongoTerminalStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        DatabaseName = string.IsNullOrEmpty(database)
            ? DocumentDatabaseName.Resolve("drayage")
            : database;

        var dbName = DatabaseName;
        // The connection is opened lazily on first use, so constructing the store never touches
        // the server; a bad connection string only fails at the first query.
        _collection = new Lazy<IMongoCollection<TerminalDocument>>(() =>
            DocumentDatabase.Connect(connectionString, dbName).GetCollection<TerminalDocument>(Collection));
    }

    private IMongoCollection<TerminalDocument> Terminals => _collection.Value;

    public async Task<Terminal?> GetAsync(string id, CancellationToken ct = default)
    {
        // Blank ids match nothing, so return null without a round trip instead of throwing.
        if (string.IsNullOrWhiteSpace(id)) return null;
        var doc = await Terminals.Find(t => t.Id == id)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        return doc?.ToDomain();
    }

    public async Task<IReadOnlyList<Terminal>> ListAsync(CancellationToken ct = default)
    {
        // Sort by name on the server, return domain records.
        var docs = await Terminals.Find(FilterDefinition<TerminalDocument>.Empty)
            .Sort(Builders<TerminalDocument>.Sort.Ascending(t => t.Name))
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public async Task<Terminal> SaveAsync(Terminal terminal, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(terminal);
        // Ids are stable keys; mint one for new terminals.
        var saved = terminal.Id.Length == 0 ? terminal with { Id = ObjectId.GenerateNewId().ToString() } : terminal;
        // Upsert lets the same call both insert a new terminal and overwrite an existing one
        // wholesale.
        await Terminals.ReplaceOneAsync(t => t.Id == saved.Id, TerminalDocument.From(saved),
            new ReplaceOptions { IsUpsert = true }, ct).ConfigureAwait(false);
        return saved;
    }

    public Task DeleteAsync(string id, CancellationToken ct = default)
    {
        // Unlike GetAsync, a blank id here is a caller error and throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return Terminals.DeleteOneAsync(t => t.Id == id, ct);
    }

    /// <summary>Indexes the tenant and name lookups. Idempotent — safe on every startup.</summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default)
        => Terminals.Indexes.CreateManyAsync(
        [
            new CreateIndexModel<TerminalDocument>(Builders<TerminalDocument>.IndexKeys.Ascending(t => t.OperatorOrganizationId)),
            new CreateIndexModel<TerminalDocument>(Builders<TerminalDocument>.IndexKeys.Ascending(t => t.Name)),
        ], ct);
}
