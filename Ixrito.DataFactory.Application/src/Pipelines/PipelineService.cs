/*
 * Wraps an IPipelineStore with filtering, name checks and delete checks. Listing fetches every
 * summary from the store and narrows it in memory by state, trigger text and search text. Creating
 * reloads the list so PipelineNameRule can compare the new name against existing ids. Deleting
 * goes through CanDelete first, so an enabled pipeline raises InvalidOperationException instead of
 * reaching the store.
 */
namespace Ixrito.DataFactory.Application.Pipelines;

public sealed class PipelineService
{
    private readonly IPipelineStore _store;

    public PipelineService(IPipelineStore store)
    {
        _store = store;
    }

    public async Task<PipelineListResult> ListAsync(PipelineFilter? filter = null, CancellationToken ct = default)
    {
        // A null filter means no narrowing: every state, any trigger, no search text.
        filter ??= new(PipelineStateFilter.All, null, null);

        IReadOnlyList<PipelineSummary> all = await _store.ListAsync(ct).ConfigureAwait(false);

        PipelineSummary[] shown = all
            .Where(p => MatchesState(p, filter.State))
            .Where(p => MatchesTrigger(p, filter.Trigger))
            .Where(p => MatchesSearch(p, filter.Search))
            .ToArray();

        // Tells an empty store apart from a filter that hid everything: three stored pipelines all
        // filtered out gives NoMatches, while zero stored gives NoPipelines.
        var empty = shown.Length > 0 ? PipelineEmptyState.None
                  : all.Count == 0 ? PipelineEmptyState.NoPipelines
                  : PipelineEmptyState.NoMatches;

        return new(shown, empty);
    }

    public Task<PipelineDetail?> DetailAsync(string id, CancellationToken ct = default)
        => _store.DetailAsync(id, ct);

    public async Task<int> DirtyCountAsync(CancellationToken ct = default)
        => (await _store.DirtyAsync(ct).ConfigureAwait(false)).Count;

    public Task<int> PublishAllAsync(CancellationToken ct = default)
        => _store.PublishAllAsync(ct);

    /// <summary>A running pipeline is handed back, not deleted: the caller is told which trigger to pause first.</summary>
    public DeleteRefusal? CanDelete(PipelineSummary pipeline)
        => pipeline.IsEnabled
            ? new DeleteRefusal($"Pause the {pipeline.Trigger} trigger before deleting this pipeline.")
            : null;

    public async Task<PipelineCreateResult> CreateAsync(string name, string description = "", CancellationToken ct = default)
    {
        IReadOnlyList<PipelineSummary> all = await _store.ListAsync(ct).ConfigureAwait(false);

        // New names are checked against existing Ids with ordinal, case-sensitive comparison.
        string? refusal = PipelineNameRule.Refuse(name, all.Select(p => p.Id).ToArray());
        if (refusal is not null)
        {
            // A refused name yields no pipeline plus the message, and the store's create is never
            // called.
            return new(null, refusal);
        }

        return new(await _store.CreateAsync(name, description, ct).ConfigureAwait(false), null);
    }

    public async Task DeleteAsync(PipelineSummary pipeline, CancellationToken ct = default)
    {
        DeleteRefusal? refusal = CanDelete(pipeline);
        if (refusal is not null)
        {
            // CanDelete only returns the reason, but deleting an enabled pipeline throws with that
            // same message.
            throw new InvalidOperationException(refusal.Reason);
        }

        await _store.DeleteAsync(pipeline.Id, ct).ConfigureAwait(false);
    }

    private static bool MatchesState(PipelineSummary p, PipelineStateFilter filter) => filter switch
    {
        PipelineStateFilter.Enabled => p.IsEnabled,
        PipelineStateFilter.Failing => p.State == PipelineState.Failed,
        PipelineStateFilter.Paused => p.State == PipelineState.Paused,
        _ => true,
    };

    private static bool MatchesTrigger(PipelineSummary p, string? trigger)
        => string.IsNullOrWhiteSpace(trigger) || (p.Trigger?.Contains(trigger, StringComparison.OrdinalIgnoreCase) ?? false);

    private static bool MatchesSearch(PipelineSummary p, string? q)
    {
        // Null fields never match, so a pipeline lacking a source can still match on its id or
        // folder.
        static bool Has(string? field, string q) => field is not null && field.Contains(q, StringComparison.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(q))
        {
            return true;
        }

        // The search text only has to appear in one of the four fields.
        return Has(p.Id, q)
            || Has(p.Folder, q)
            || Has(p.Source, q)
            || Has(p.Sink, q);
    }
}
