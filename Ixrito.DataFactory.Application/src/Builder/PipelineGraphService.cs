namespace Ixrito.DataFactory.Application.Builder;

/// <summary>The pipe-chain builder's backend.
/// Serial writes: SaveAsync chains each write behind the previous one so two rapid
/// save keystrokes can't interleave (the last write always lands last). Best-effort —
/// the client keeps the graph in its own state, so a failed write only means the next
/// pipeline load re-reads the old chain.</summary>
public sealed class PipelineGraphService
{
    private readonly IPipelineGraphStore _store;
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    public PipelineGraphService(IPipelineGraphStore store) => _store = store;

    public Task<PipelineGraph> GraphAsync(string pipelineId, CancellationToken ct = default)
        => _store.GraphAsync(pipelineId, ct);

    public Task SaveAsync(PipelineGraph graph, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(graph);
        Task write;
        lock (_gate)
        {
            // Reading and replacing the tail under one lock keeps writes in the order SaveAsync
            // was called.
            var previous = _tail;
            write = WriteAfterAsync(previous, graph, ct);
            _tail = write;
        }
        // The caller still sees this write's own failure.
        return write;
    }

    /// <summary>Waits for the previous write (swallowing its failure — it was best-effort
    /// too), then stores <c>graph</c>.</summary>
    private async Task WriteAfterAsync(Task previous, PipelineGraph graph, CancellationToken ct)
    {
        // A failed or cancelled earlier write is swallowed here, so one bad save never blocks the
        // chain behind it.
        try { await previous.ConfigureAwait(false); } catch { }
        // The token reaches only this store call; waiting on the previous write cannot be
        // cancelled.
        await _store.SaveAsync(graph, ct).ConfigureAwait(false);
    }
}
