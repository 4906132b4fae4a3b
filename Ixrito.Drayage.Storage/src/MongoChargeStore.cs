/*
 * Persists charges, each tagged with an owner kind and an owner reference, in a charges
 * collection. Charges are read back by owner kind, by owner, or by the quote they were moved from.
 * The database connection opens lazily on first use, and every query maps stored documents to
 * domain charges through ChargeDocument.
 */
using Ixrito.Drayage.Application;
using Ixrito.Persistence;
using MongoDB.Driver;

namespace Ixrito.Drayage.Storage;

/// <summary>The drayage cost lines a customer quote and an agent cost sheet carry — against the
/// shared document database.</summary>
public sealed class MongoChargeStore : IChargeStore
{
    /// <summary>
    /// Connect runs once, on the first read of Charges, so constructing the store opens no
    /// connection.
    /// </summary>
    private readonly Lazy<IMongoDatabase> _database;

    public MongoChargeStore(string connectionString, string? database = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);
        // A null or empty name falls back to the resolved drayage name, but a whitespace-only name
        // is kept as given.
        DatabaseName = database is { Length: > 0 } ? database : DocumentDatabaseName.Resolve("drayage");
        var name = DatabaseName;
        _database = new(() => DocumentDatabase.Connect(connectionString, name));
    }

    /// <summary>Drayage is one owner of the document database, reading its own prefix in development.</summary>
    public string DatabaseName { get; }

    private IMongoCollection<ChargeDocument> Charges => _database.Value.GetCollection<ChargeDocument>("charges");

    public async Task<IReadOnlyList<Charge>> ListAsync(ChargeOwnerKind kind, CancellationToken ct = default)
    {
        // Owner kinds are stored as enum member names, so renaming a member leaves its existing
        // rows unmatched.
        var k = kind.ToString();
        var rows = await Charges.Find(c => c.OwnerKind == k).ToListAsync(ct).ConfigureAwait(false);
        return [.. rows.Select(d => d.ToDomain())];
    }

    public async Task<IReadOnlyList<Charge>> ForOwnerAsync(ChargeOwnerKind kind, string ownerRef, CancellationToken ct = default)
    {
        var k = kind.ToString();
        var rows = await Charges
            .Find(c => c.OwnerKind == k && c.OwnerRef == ownerRef)
            .ToListAsync(ct).ConfigureAwait(false);
        return [.. rows.Select(d => d.ToDomain())];
    }

    /// <summary>
    /// Upserts on Id: a charge whose Id already exists replaces that document whole, and otherwise
    /// the charge is inserted.
    /// </summary>
    public Task SaveAsync(Charge charge, CancellationToken ct = default)
    {
        var d = ChargeDocument.From(charge);
        return Charges.ReplaceOneAsync(c => c.Id == d.Id, d,
            new ReplaceOptions { IsUpsert = true }, ct);
    }

    /// <summary>
    /// Removes every charge of the owner, and an owner with no charges is not an error.
    /// </summary>
    public Task DeleteForOwnerAsync(ChargeOwnerKind kind, string ownerRef, CancellationToken ct = default)
    {
        var k = kind.ToString();
        return Charges.DeleteManyAsync(c => c.OwnerKind == k && c.OwnerRef == ownerRef, ct);
    }

    /// <summary>
    /// MovedFrom is not part of the index that EnsureIndexesAsync creates.
    /// </summary>
    public async Task<IReadOnlyList<Charge>> MovedFromAsync(string quoteRef, CancellationToken ct = default)
    {
        var rows = await Charges.Find(c => c.MovedFrom == quoteRef).ToListAsync(ct).ConfigureAwait(false);
        return [.. rows.Select(d => d.ToDomain())];
    }

    /// <summary>
    /// A blank id throws before any database call, and an unknown id deletes nothing.
    /// </summary>
    public Task DeleteAsync(string id, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return Charges.DeleteOneAsync(c => c.Id == id, ct);
    }

    // A compound index, ownerKind then ownerRef: ForOwnerAsync reads both keys,
    // ListAsync reads the owner kind alone and uses the index's prefix.
    internal Task EnsureIndexesAsync(CancellationToken ct = default) =>
        Charges.Indexes.CreateOneAsync(
            new CreateIndexModel<ChargeDocument>(Builders<ChargeDocument>.IndexKeys
                .Ascending(c => c.OwnerKind)
                .Ascending(c => c.OwnerRef)),
            cancellationToken: ct);
}
