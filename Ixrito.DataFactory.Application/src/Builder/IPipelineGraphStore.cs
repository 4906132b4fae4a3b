namespace Ixrito.DataFactory.Application.Builder;

/// <summary>Who owns the build head where the two can disagree. The builder reports this; the monitoring screen needs the same call to decide whether it may offer Run — so it is a contract, not a property of one view.</summary>
public enum ActivityOwner { Agent, Draft }

/// <summary>
/// Load and save one pipeline's build head. This is a DIFFERENT store from
/// <see cref="Pipelines.IPipelineStore"/>, on purpose: the list screens want summaries, the builder wants the
/// graph.
/// </summary>
public interface IPipelineGraphStore
{
    /// <summary>The build head, with the draft laid over it and <see cref="PipelineGraph.Dirty"/> saying so.</summary>
    Task<PipelineGraph> GraphAsync(string pipelineId, CancellationToken ct = default);

    /// <summary>Persist as draft. Never touches the published head — that is the point of the draft/publish pair.</summary>
    Task SaveAsync(PipelineGraph graph, CancellationToken ct = default);
}
