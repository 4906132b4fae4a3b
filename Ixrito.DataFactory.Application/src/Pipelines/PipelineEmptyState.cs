namespace Ixrito.DataFactory.Application.Pipelines;

/// <summary>Which empty state the pipeline list shows.</summary>
public enum PipelineEmptyState
{
    /// <summary>There are pipelines and the filter keeps some of them.</summary>
    None,

    /// <summary>There are no pipelines at all.</summary>
    NoPipelines,

    /// <summary>There are pipelines but search or status filtered every one of them out.</summary>
    NoMatch,

    /// <summary>The same state under the name <see cref="PipelineService"/> uses.</summary>
    NoMatches = NoMatch,
}
