using System.Collections.Generic;

namespace Ixrito.Platform.Client
{
    /// <summary>
    /// Mirror of <c>Ixrito.Platform.Api.EntityDiff</c>: one entry per entity in the union of the
    /// saved and declared schema; <paramref name="Entity"/> is plain text (render escaped; grid
    /// constraints like <c>|</c>).
    /// </summary>
    public sealed record SchemaEntityDiffView(
        string Entity,
        bool IsNew,
        List<string> AttributesAdded,
        List<string> AttributesRemoved,
        List<string> SuspectedRenames,
        bool OwnershipNewlyEnabled,
        List<string>? Renames = null)
    {
        /// <summary>
        /// Redeclaring the positional property means an omitted or null Renames constructor
        /// argument yields an empty list instead of null.
        /// </summary>
        public List<string> Renames { get; init; } = Renames ?? new List<string>();
    }
}
