using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage.Application;

/// <summary>The <see cref="ISiteDirectory"/> used when nothing composes
/// one in. No available-sites feed is wired, so asking for one faults
/// (<see cref="AccountingNotComposedException"/>) instead of inventing sites.</summary>
public sealed class NoSiteDirectory : ISiteDirectory
{
    /// <summary>
    /// The fault travels in the returned task, so it surfaces on await, not at the call; the
    /// arguments are never read.
    /// </summary>
    public Task<IReadOnlyList<SiteSummary>> ForOrganizationAsync(
        string organizationId, bool includeRetired = false, CancellationToken ct = default)
        => AccountingNotComposedException.Faulted<IReadOnlyList<SiteSummary>>();
}
