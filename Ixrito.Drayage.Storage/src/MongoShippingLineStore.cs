using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>MongoDB shipping-line store. Document id is the operating org id (one line per org); a
/// unique SCAC index enforces network-wide uniqueness so the submitted SCAC is the SCAC.</summary>
public sealed class MongoShippingLineStore : IShippingLineStore
{
    /// <summary>
    /// Name given to the unique SCAC index; EnsureIndexesAsync creates it under this name.
    /// </summary>
    internal const string ScacIndex = "scac_unique";

    private readonly Lazy<IMongoCollection<ShippingLineDocument>> _collection;

    public MongoShippingLineStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        var name = DatabaseName = database is { Length: > 0 } ? database : DocumentDatabaseName.Resolve("drayage");
        // Lazy so that constructing the store opens no connection; the first query connects.
        _collection = new(() => DocumentDatabase.Connect(connectionString, name)
            .GetCollection<ShippingLineDocument>("shipping_lines"));
    }

    public string DatabaseName { get; }

    private IMongoCollection<ShippingLineDocument> Lines => _collection.Value;

    public async Task<ShippingLine?> GetAsync(string organizationId, CancellationToken ct = default)
    {
        // A blank id cannot match a document, so it returns null without querying.
        if (string.IsNullOrWhiteSpace(organizationId)) return null;
        return (await Lines.Find(l => l.Id == organizationId).FirstOrDefaultAsync(ct).ConfigureAwait(false))?.ToDomain();
    }

    public async Task<IReadOnlyList<ShippingLine>> ListAsync(CancellationToken ct = default)
    {
        // Sorted by SCAC so the list order is stable between calls.
        var docs = await Lines.Find(FilterDefinition<ShippingLineDocument>.Empty)
            .Sort(Builders<ShippingLineDocument>.Sort.Ascending(l => l.Scac))
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. docs.Select(d => d.ToDomain())];
    }

    public async Task SaveAsync(ShippingLine line, bool create, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(line);
        var doc = ShippingLineDocument.From(line);
        if (create)
        {
            try
            {
                await Lines.InsertOneAsync(doc, cancellationToken: ct).ConfigureAwait(false);
                return;
            }
            catch (MongoWriteException ex)
            {
                // The id probe runs only when the error details lack a key pattern; Conflict
                // prefers the index named in the details.
                var conflict = Conflict(ex.WriteError.Details,
                    idTaken: await GetAsync(line.OrganizationId, ct).ConfigureAwait(false) is not null);
                if (conflict is ShippingLineConflict.Organization) throw new ShippingLineConflictException(ShippingLineConflict.Organization);
                // Any other write failure on insert is also reported as a SCAC duplicate, because
                // Conflict has only the two outcomes.
                throw new ShippingLineConflictException(ShippingLineConflict.Scac);
            }
        }

        // Upsert so a line exists even for an org that lacks one.
        try
        {
            // Matching on id keeps one line per org. A duplicate key here can only come from the
            // SCAC index, since the id matches the filter.
            await Lines.ReplaceOneAsync(l => l.Id == line.OrganizationId, doc, new ReplaceOptions { IsUpsert = true }, ct)
                .ConfigureAwait(false);
        }
        catch (MongoWriteException ex) when (ex.WriteError.Category == ServerErrorCategory.DuplicateKey)
        {
            throw new ShippingLineConflictException(ShippingLineConflict.Scac);
        }
    }

    public Task DeleteAsync(string organizationId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        // Deleting an id that has no line removes nothing and does not throw.
        return Lines.DeleteOneAsync(l => l.Id == organizationId, ct);
    }

    /// <summary>A duplicate key names the conflicting index; the document id can also collide when the
    /// details carry no index. Falling back to an id-existence probe keeps the SCAC arm
    /// the default rather than misreporting every conflict as a new org identity.</summary>
    internal static ShippingLineConflict Conflict(MongoDB.Bson.BsonDocument? details, bool idTaken)
    {
        // With no keyPattern, or a keyPattern naming neither field, the idTaken probe decides.
        if (details is not null && details.TryGetValue("keyPattern", out var pattern) && pattern is MongoDB.Bson.BsonDocument keys)
        {
            if (keys.Contains("scac")) return ShippingLineConflict.Scac;
            if (keys.Contains("_id")) return ShippingLineConflict.Organization;
        }

        return idTaken ? ShippingLineConflict.Organization : ShippingLineConflict.Scac;
    }

    /// <summary>Ensures the unique SCAC index — network-wide SCAC uniqueness in the database, not just
    /// in the UI.</summary>
    internal Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        // Unique ascending index on scac. Creating an identical index again does nothing, so this
        // can run on every start.
        var model = new CreateIndexModel<ShippingLineDocument>(
            Builders<ShippingLineDocument>.IndexKeys.Ascending(l => l.Scac),
            new CreateIndexOptions { Unique = true, Name = ScacIndex });
        return Lines.Indexes.CreateOneAsync(model, cancellationToken: ct);
    }
}
