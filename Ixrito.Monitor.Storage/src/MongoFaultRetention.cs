using System.Linq.Expressions;
using MongoDB.Driver;

namespace Ixrito.Monitor.Storage;

using Ixrito.Monitor.Application;

/// <summary>
/// Fault retention setting. A thin forwarding implementation over
/// <see cref="MongoFaultStore"/>, which owns where the setting is stored.
/// </summary>
public sealed class MongoFaultRetention : IFaultRetention
{
    private readonly MongoFaultStore _store;

    /// <summary>
    /// The third argument passed to MongoFaultStore is null; only retention is read and written
    /// through it.
    /// </summary>
    public MongoFaultRetention(string connectionString, string? database = null) => _store = new MongoFaultStore(connectionString, database, null);

    /// <inheritdoc />
    public Task<TimeSpan?> GetAsync(CancellationToken ct = default) => _store.RetentionAsync(ct);

    /// <inheritdoc />
    public Task SetAsync(TimeSpan retention, CancellationToken ct = default) => _store.SetRetentionAsync(retention, ct);
}
