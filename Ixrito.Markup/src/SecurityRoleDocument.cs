using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Ixrito.Markup;

/// <summary>
/// Role document — the persisted form of a security role. One file per
/// role in the <c>Security</c> folder; the privilege grid is plain JSON.
/// </summary>
public sealed class SecurityRoleDocument
{
    [Description("Format version.")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Assignments point at this id. Changing it detaches the users who hold the role.
    /// </summary>
    [Description("Stable identity — the assignment target, survives renames. Minted on load when absent.")]
    public string Id { get; set; } = "";

    [Description("Role display name (e.g. Sales Rep).")]
    public string Name { get; set; } = "";

    [Description("What the role is for, shown in the Admin Center's assign dialog.")]
    public string? Description { get; set; }

    /// <summary>
    /// This grid is combined across roles by SecurityRoleJson.EffectiveGrant, which takes the
    /// highest depth per privilege.
    /// </summary>
    [Description("The privilege grid: one row per entity the role touches. Entities absent from the list grant nothing.")]
    public List<EntityPrivilege> Privileges { get; set; } = [];
}
