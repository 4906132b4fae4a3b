using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Data;

/// <summary>
/// A data model's query surface: anything that can execute a dialect-neutral
/// <see cref="Query"/> against its own model.
/// </summary>
public interface IQueryExecutor
{
    /// <summary>
    /// Throws InvalidOperationException in QueryEngine when the entity is not registered.
    /// </summary>
    QueryResult Execute(Query query);
}

/// <summary>
/// A synchronous data source that also accepts writes.
/// </summary>
public interface IDataSource : IQueryExecutor
{
    /// <summary>
    /// Saves <paramref name="record"/> as an instance of <paramref name="entity"/>.
    /// </summary>
    /// <returns>The saved instance's identity value.</returns>
    object? Save(string entity, IReadOnlyDictionary<string, object?> record);

    /// <summary>
    /// Deletes the instance of <paramref name="entity"/> identified by <paramref name="id"/>.
    /// </summary>
    void Delete(string entity, object id);
}

/// <summary>
/// The asynchronous data-source contract: the awaitable twins of <see cref="IDataSource"/>.
/// </summary>
public interface IAsyncDataSource : IAsyncQueryExecutor
{
    /// <summary>Awaitable twin of <see cref="IDataSource.Save"/>.</summary>
    Task<object?> SaveAsync(string entity, IReadOnlyDictionary<string, object?> record,
        CancellationToken cancellationToken = default);

    /// <summary>Awaitable twin of <see cref="IDataSource.Delete"/>.</summary>
    Task DeleteAsync(string entity, object id, CancellationToken cancellationToken = default);
}

/// <summary>
/// The asynchronous query contract.
/// </summary>
public interface IAsyncQueryExecutor
{
    /// <summary>
    /// QueryBinding.RequeryAsync prefers this over Execute whenever an executor implements both.
    /// </summary>
    Task<QueryResult> ExecuteAsync(Query query, CancellationToken cancellationToken = default);
}
