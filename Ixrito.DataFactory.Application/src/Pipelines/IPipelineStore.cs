namespace Ixrito.DataFactory.Application.Pipelines;

/// <summary>
/// Where pipelines will be kept. A single interface covers the whole pipelines area; the builder and
/// monitoring areas have their own.
/// </summary>
public interface IPipelineStore
{
    /// <summary>Every pipeline deployed here.</summary>
    Task<IReadOnlyList<PipelineSummary>> ListAsync(CancellationToken ct = default);

    /// <summary>One pipeline's dependency detail for the chain dialog.</summary>
    Task<PipelineDetail> DetailAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Which pipelines have a draft ahead of their published head, for the Source Control trailer and the
    /// top-bar Publish count.
    /// </summary>
    Task<IReadOnlyList<string>> DirtyAsync(CancellationToken ct = default);

    /// <summary>
    /// Publish: carry every draft head over the published head. Returns how many documents were published.
    /// </summary>
    Task<int> PublishAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Delete a pipeline.
    /// </summary>
    Task DeleteAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// A new, empty pipeline with a name and a description.
    /// </summary>
    Task<PipelineSummary> CreateAsync(string id, string description, CancellationToken ct = default);
}
