using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Data;

/// <summary>
/// Connects a <see cref="Query"/> to a target list: call <see cref="Requery"/> — after
/// changing the query or the data — to refresh the target in place.
/// </summary>
public sealed class QueryBinding
{
    private readonly IQueryExecutor _executor;
    private readonly List<object> _target;
    private readonly Action? _onUpdated;

    public QueryBinding(IQueryExecutor executor, Query query, List<object> target, Action? onUpdated = null)
    {
        _executor = executor;
        _target = target;
        _onUpdated = onUpdated;
        Query = query;
    }

    /// <summary>The query executed on <see cref="Requery"/>; replace it to change what the target shows.</summary>
    [Description("The query executed on Requery; replace it to change what the target shows.")]
    public Query Query { get; set; }

    /// <summary>The most recent result, or null before the first <see cref="Requery"/>.</summary>
    [Description("The most recent result, or null before the first Requery.")]
    public QueryResult? LastResult { get; private set; }

    /// <summary>Executes the query and replaces the target's items.</summary>
    public QueryResult Requery()
    {
        var result = _executor.Execute(Query);
        // The target is cleared only after Execute returns, so a failing query leaves the old
        // items in place.
        _target.Clear();
        _target.AddRange(result.Items);
        // LastResult and the callback follow the target update, so the callback sees the new items
        // and result.
        LastResult = result;
        _onUpdated?.Invoke();
        return result;
    }

    /// <summary>
    /// Executes the query — through <see cref="IAsyncQueryExecutor"/> when the executor
    /// offers it, otherwise through the synchronous contract — and replaces the target's items.
    /// </summary>
    public async Task<QueryResult> RequeryAsync(CancellationToken cancellationToken = default)
    {
        // An executor offering both contracts always goes async; a synchronous-only executor runs
        // Execute on the caller's thread despite the await.
        var result = _executor is IAsyncQueryExecutor asynchronous
            ? await asynchronous.ExecuteAsync(Query, cancellationToken).ConfigureAwait(false)
            : _executor.Execute(Query);
        // After ConfigureAwait(false) this may run off the caller's context, so a target bound to
        // UI must be marshalled back by onUpdated or the caller.
        _target.Clear();
        _target.AddRange(result.Items);
        LastResult = result;
        _onUpdated?.Invoke();
        return result;
    }
}
