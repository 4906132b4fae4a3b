/*
 * Immutable records for an entity model: nodes paired with an optional entity, relationship edges,
 * and problems with a severity string.
 */
namespace Ixrito.Markup;

public sealed record EntityModelResolvedNode(EntityModelNode Node, EntityDocument? Entity)
{
    public bool IsOrphan => Entity is null;
}

public sealed record EntityModelEdge(string FromEntityId, string ToEntityId, EntityDocument? From, EntityRelationship Relationship);

public sealed record EntityModelProblem(string Code, string Severity, string Message)
{
    /// <summary>
    /// The match is exact and case-sensitive, so "Error" does not count.
    /// </summary>
    public bool IsError => Severity == "error";
}
