using MongoDB.Bson;
using MongoDB.Driver;

namespace Ixrito.Persistence;

/// <summary>
/// Ordering and mechanics for bounded index builds, so a slow build is stopped and reported
/// instead of wedging startup.
/// </summary>
public static class DocumentIndexes
{
    /// <summary>
    /// Builds `models` one at a time; a build that outlasts its bound — an explicit `bound` wins,
    /// else `DocumentTimeouts.Schema()` — throws `IndexBuildTimeoutException` and the rest are
    /// skipped. The bound is applied on the server and to the wait on the driver.
    /// </summary>
    public static async Task EnsureAsync<T>(
        IMongoCollection<T> collection,
        IEnumerable<CreateIndexModel<T>> models,
        TimeSpan? bound = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(collection);
        ArgumentNullException.ThrowIfNull(models);
        var limit = bound ?? DocumentTimeouts.Schema();

        // Fallback names count from zero in the order given, so the third unnamed model reports as
        // "index #2".
        var i = 0;
        foreach (var model in models)
        {
            ct.ThrowIfCancellationRequested();
            var name = model.Options?.Name ?? $"index #{i}";
            i++;

            // Server-side maxTimeMS kills runaway scans on mongod; the WaitAsync caps the driver.
            using var capped = CancellationTokenSource.CreateLinkedTokenSource(ct);
            capped.CancelAfter(limit);
            var task = collection.Indexes.CreateOneAsync(model,
                new CreateOneIndexOptions { MaxTime = limit }, capped.Token);
            try
            {
                // WaitAsync observes ct, not the capped token, so a caller's cancel surfaces as
                // OperationCanceledException and the filter below lets it through unwrapped.
                await task.WaitAsync(limit, ct).ConfigureAwait(false);
            }
            // An inner deadline can surface as OperationCanceledException/MongoExecutionTimeoutException
            // rather than TimeoutException — the exception type means "too slow", wherever it came from.
            catch (Exception e) when (!ct.IsCancellationRequested && IsTimeout(e, capped))
            {
                // Cancelled again before throwing so a build still running on the driver stops
                // rather than continuing after the wait is abandoned.
                capped.Cancel();
                // The task can still fault after the wait is dropped; observing it keeps that
                // fault from going unobserved.
                ObserveFaults(task);
                throw new IndexBuildTimeoutException(
                    collection.CollectionNamespace.CollectionName, name, limit, e);
            }
        }
    }

    /// <summary>
    /// Observes a build's later fault once EnsureAsync has stopped waiting on it, so the fault is
    /// not left unobserved.
    /// </summary>
    public static void ObserveFaults(Task task) => task.ContinueWith(
        static t => t.Exception,
        TaskContinuationOptions.NotOnRanToCompletion
            | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously);

    /// <summary>
    /// A cancellation counts as a timeout only when the linked source's own timer fired; a cancel
    /// from elsewhere passes through as a cancellation.
    /// </summary>
    public static bool IsTimeout(Exception e, CancellationTokenSource limit) => e is TimeoutException
        or MongoExecutionTimeoutException
        || e is OperationCanceledException && limit.IsCancellationRequested;
}

/// <summary>The bound stopped a build — "too slow", not "failed".</summary>
public sealed class IndexBuildTimeoutException(string collection, string index, TimeSpan bound, Exception inner)
    : TimeoutException($"Building '{index}' on {collection} did not finish in {bound}.", inner)
{
    public string Collection { get; } = collection;
    public string Index { get; } = index;
    public TimeSpan Bound { get; } = bound;
}
