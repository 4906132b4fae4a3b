using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage.Application;

/// <summary>
/// What has been ticked in the catalogue tab, awaiting "Add to your list".
///
/// A working set and nothing more: committing it writes each pick as a Place through
/// <see cref="PlaceService.AddFromCatalogueAsync"/>. A place already on the user's list
/// is skipped rather than added a second time.
/// </summary>
public sealed class CataloguePicks {
    /// <summary>
    /// Each pick is stored under its normalised code, so lookups compare one shape of code with
    /// another and never match by case or spacing alone.
    /// </summary>
    private readonly List<LocodeEntry> _picks = [];

    /// <summary>What is ticked so far, in the order it was ticked.</summary>
    public IReadOnlyList<LocodeEntry> Picks => _picks;

    /// <summary>Whether <paramref name="locode"/> is ticked, the checkbox's own state on.</summary>
    public bool IsPicked(string locode)
        => _picks.Any(p => string.Equals(p.Locode, Place.NormaliseLocode(locode), StringComparison.Ordinal));

    /// <summary>Tick it, or un-tick it when it is already ticked. <c>true</c> when the result is ticked.</summary>
    public bool Toggle(LocodeEntry entry) {
        ArgumentNullException.ThrowIfNull(entry);
        // The code is normalised before the empty check, so input that normalises to nothing is
        // refused rather than ticked under an empty key.
        var locode = Place.NormaliseLocode(entry.Locode);
        if (locode.Length == 0) return false;

        // A non-zero RemoveAll count means the code was already ticked, so this call is the
        // un-tick.
        if (_picks.RemoveAll(p => string.Equals(p.Locode, locode, StringComparison.Ordinal)) > 0)
            return false;

        // The with-expression copies the entry under its normalised code and leaves the caller's
        // entry unchanged.
        _picks.Add(entry with { Locode = locode });
        return true;
    }

    /// <summary>Un-tick everything without committing it.</summary>
    public void Clear() => _picks.Clear();

    /// <summary>
    /// Writes a copy of what is ticked through <paramref name="places"/>, then clears the picks.
    /// When the write fails the picks are kept, so committing again retries them; a place
    /// already on the list is skipped.
    /// </summary>
    public async Task<IReadOnlyList<Place>> CommitAsync(PlaceService places, CancellationToken ct = default) {
        ArgumentNullException.ThrowIfNull(places);
        // The spread hands the service a snapshot, so the list it walks is not the one cleared
        // after it.
        var added = await places.AddFromCatalogueAsync([.. _picks], ct).ConfigureAwait(false);
        // This is reached only when the write returned. When the write throws, the picks stay for
        // a retry, and places saved before the failure are skipped next time because they are then
        // on the list.
        _picks.Clear();
        return added;
    }
}
