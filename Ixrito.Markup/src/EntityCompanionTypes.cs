namespace Ixrito.Markup;

/// <summary>
/// One forward reverse-view onto an entity — a <c>__&lt;entity&gt;_&lt;field&gt;</c>
/// relationship the base table carries. The Views surface renders
/// these as the companions a rename/delete cascades across.
/// </summary>
/// <param name="SourceEntity">Entity whose base table carries the
/// reverse-view relationship (live name).</param>
/// <param name="Field">Field on <paramref name="SourceEntity"/> that
/// lands in the view.</param>
/// <param name="ViewName">Fully-qualified view name; rename/delete
/// against this entity must rebuild it.</param>
public sealed record EntityReverseView(
    string SourceEntity,
    string Field,
    string ViewName);

/// <summary>
/// One declared synthetic index on an entity plus whether
/// an attribute claims it via <c>&lt;attribute index="…"/&gt;</c>. The
/// Indexes surface renders it as a synthetic-index fieldset.
/// </summary>
/// <param name="Index">The index record itself.</param>
/// <param name="Label">Human label for the index.</param>
/// <param name="ClaimedBy">Name of the attribute that claims this index;
/// <c>null</c> when unclaimed (orphan).</param>
public sealed record EntityIndexInfo(
    EntityIndex Index,
    string Label,
    string? ClaimedBy)
{
    /// <summary>True when no attribute claims this index.</summary>
    public bool Unclaimed => ClaimedBy is null;
}
