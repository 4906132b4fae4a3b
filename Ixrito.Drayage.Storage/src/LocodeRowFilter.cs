using System.Collections.Generic;
using Ixrito.Drayage.Application;

namespace Ixrito.Drayage.Storage;

/// <summary>
/// Narrows the UN/LOCODE rows down before they are scored.
/// </summary>
/// <remarks>
/// A null term or country, <see cref="LocodeKind.All"/> and an empty exclusion set each mean
/// "no opinion". The point of a filter is to stop the matcher scoring the whole table when the
/// caller already knows the country, the kind, or has shown which rows it has already decided about.
/// </remarks>
/// <param name="Term">A substring the row's code, name or diacritic-free name must contain.</param>
/// <param name="Country">An ISO 3166-1 alpha-2 country the row must belong to.</param>
/// <param name="InCountry">Whether <paramref name="Country"/> is a restriction or only a preference.</param>
/// <param name="Kind">The kind of place required; <see cref="LocodeKind.All"/> means any kind.</param>
/// <param name="Excluding">Rows that must not even be scored — the "already examined" set.</param>
internal sealed record LocodeRowFilter(
    string? Term,
    string? Country,
    bool InCountry,
    LocodeKind Kind = LocodeKind.All,
    IReadOnlyCollection<string>? Excluding = null)
{
    /// <summary>Whether the filter imposes no restriction at all — it matches every row.</summary>
    public bool IsEverything => Term is null && Country is null && Kind is LocodeKind.All
                                && (Excluding is null or { Count: 0 });
}
