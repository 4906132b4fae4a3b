using System;
using System.Collections.Generic;

namespace Ixrito.Reveal;

/// <summary>
/// Decides what a change makes worth tracing: the items whose fingerprints
/// differ between two snapshots, so an unchanged diagram rebuilds without
/// replaying its reveal.
/// </summary>
public static class RevealDiff
{
    /// <summary>
    /// The items whose fingerprints differ between the snapshots; the whole
    /// change when there is no prior snapshot to compare against.
    /// </summary>
    public static RevealScope Between(
        IReadOnlyDictionary<string, string>? beforeNodes,
        IReadOnlyDictionary<string, string> afterNodes,
        IReadOnlyDictionary<string, string>? beforeEdges,
        IReadOnlyDictionary<string, string> afterEdges)
    {
        // Only when both prior snapshots are missing is everything treated as new; a single
        // missing one still counts every item of that kind as changed.
        if (beforeNodes == null && beforeEdges == null)
        {
            return RevealScope.All(afterNodes.Keys, afterEdges.Keys);
        }

        return new RevealScope(
            Changed(beforeNodes, afterNodes), Changed(beforeEdges, afterEdges));
    }

    private static HashSet<string> Changed(
        IReadOnlyDictionary<string, string>? before,
        IReadOnlyDictionary<string, string> after)
    {
        HashSet<string> changed = new(StringComparer.Ordinal);
        foreach ((string key, string fingerprint) in after)
        {
            // Keys new to the snapshot or with a different fingerprint count as changed; keys that
            // were removed are never reported.
            if (before == null || !before.TryGetValue(key, out string? previous) || previous != fingerprint)
            {
                changed.Add(key);
            }
        }

        return changed;
    }
}
