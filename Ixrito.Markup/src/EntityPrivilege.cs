/*
 * One row of a role's privilege grid: an entity id and a SecurityDepth for each of create, read,
 * update and delete.
 */
using System.ComponentModel;

namespace Ixrito.Markup;

/// <summary>
/// Privilege depths for one entity across the four privileges.
/// </summary>
public sealed class EntityPrivilege
{
    /// <summary>
    /// EffectiveGrant matches rows to an entity by exact, case-sensitive comparison with this
    /// value.
    /// </summary>
    [Description("The entity's stable id (EntityDocument.Id) — survives renames.")]
    public string EntityId { get; set; } = "";
    [Description("Create depth. Own means 'may create records the caller will own'.")]
    public SecurityDepth Create { get; set; }
    [Description("Read depth (QUERY enforces as Read).")]
    public SecurityDepth Read { get; set; }
    [Description("Update depth.")]
    public SecurityDepth Update { get; set; }
    [Description("Delete depth.")]
    public SecurityDepth Delete { get; set; }
}
