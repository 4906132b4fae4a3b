using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Markup;

/// <summary>
/// Refusal verdict for an attribute rename. The Views surface
/// forward-renders it: disables the rename affordance with
/// <see cref="LockReason"/> and lists
/// <see cref="Dependents"/> as the concrete dependents that must be torn
/// down first.
/// </summary>
/// <param name="Locked">True when the rename must be refused.</param>
/// <param name="LockReason">The consumer-facing refusal prose.</param>
/// <param name="Dependents">Dependency rows the rename would affect,
/// each with provenance.</param>
public sealed record EntityAttributeRenameVerdict(
    bool Locked,
    string LockReason,
    IReadOnlyList<EntityDependencyRow> Dependents)
{
    /// <summary>True when at least one dependent blocks the rename.</summary>
    public bool Blocked =>
        Dependents.Any(d => d.Impact == EntityDependencyImpact.Blocks);
}

/// <summary>
/// Refusal verdict for an attribute delete. The Views surface disables
/// the delete affordance with <see cref="LockReason"/> and lists
/// <see cref="Dependents"/> as the concrete dependents that must be torn
/// down first.
/// </summary>
/// <param name="Locked">True when the delete must be refused.</param>
/// <param name="LockReason">The consumer-facing refusal prose.</param>
/// <param name="Dependents">Dependency rows the delete would affect,
/// each with provenance.</param>
public sealed record EntityAttributeDeleteVerdict(
    bool Locked,
    string LockReason,
    IReadOnlyList<EntityDependencyRow> Dependents)
{
    /// <summary>True when at least one dependent blocks the delete.</summary>
    public bool Blocked =>
        Dependents.Any(d => d.Impact == EntityDependencyImpact.Blocks);
}

/// <summary>
/// Refusal verdict for an entity delete. The Views
/// surface renders "safe to delete now?" by binding <see cref="Blocked"/>;
/// when true it forward-renders <see cref="Dependents"/> as the concrete
/// blocker list with per-edge provenance.
/// </summary>
/// <param name="Dependents">Dependency rows relevant to deletion, each
/// with the navigable provenance the Views surface can drill into.</param>
public sealed record EntityDeleteVerdict(
    IReadOnlyList<EntityDependencyRow> Dependents)
{
    /// <summary>True when at least one dependent blocks delete.</summary>
    public bool Blocked =>
        Dependents.Any(d => d.Impact == EntityDependencyImpact.Blocks);
}
