/*
 * Holds one pipeline-graph activity, with its owner and optional input and output datasets.
 */
namespace Ixrito.DataFactory.Application.Builder;

public sealed record ActivityNode(
    string Id,
    string Title,
    string Kind,
    ActivityOwner Owner,
    string ClassName,
    int Lines,
    string? InputDataset,
    string? OutputDataset)
{
    /// <summary>
    /// True for nodes the editor adds or duplicates, since it gives them the Draft owner.
    /// </summary>
    public bool IsDraft => Owner == ActivityOwner.Draft;
}
