/*
 * Records for the pipelines page: the filter, the list outcome with its empty-state message, a
 * delete refusal reason, and the create outcome.
 */
using System.Collections.Generic;
using Ixrito.DataFactory.Application.Pipelines;

namespace Ixrito.DataFactory.Application.Pipelines;


public sealed record PipelineFilter(
    PipelineStateFilter State = PipelineStateFilter.All,
    string? Trigger = null,
    string? Search = null)
{
    /// <summary>
    /// Whitespace-only trigger or search text counts as absent, so such a filter is still empty.
    /// </summary>
    public bool IsEmpty => State == PipelineStateFilter.All
                           && string.IsNullOrWhiteSpace(Trigger)
                           && string.IsNullOrWhiteSpace(Search);
}

public sealed record PipelineListResult(
    IReadOnlyList<PipelineSummary> Rows,
    PipelineEmptyState Empty)
{
    /// <summary>
    /// Any other empty-state value yields null.
    /// </summary>
    public string? EmptyMessage => Empty switch
    {
        PipelineEmptyState.NoPipelines => "No pipelines yet",
        PipelineEmptyState.NoMatch     => "No pipeline matches this filter and search.",
        _                              => null,
    };
}

public sealed record DeleteRefusal(string Reason);

public sealed record PipelineCreateResult(PipelineSummary? Created, string? Error)
{
    /// <summary>
    /// Success depends on Created alone; Error is never consulted.
    /// </summary>
    public bool Succeeded => Created is not null;
}
