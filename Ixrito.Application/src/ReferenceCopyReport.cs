/*
 * Holds the per-key counts of one master-to-target copy and its duration, and converts them to an
 * int-based seed report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.Application;

/// <summary>What the copier moved.</summary>
public sealed record ReferenceCopyReport(
    string Master,
    string Target,
    IReadOnlyDictionary<string, long> Copied,
    TimeSpan Took)
{
    /// <summary>
    /// An empty Copied gives 0.
    /// </summary>
    public long Total => Copied.Values.Sum();

    /// <summary>
    /// Counts are clamped to int.MaxValue before casting, so 3,000,000,000 becomes 2,147,483,647.
    /// Keys are compared ordinally.
    /// </summary>
    public SeedReport ToSeedReport() => new(
        Copied.ToDictionary(c => c.Key, c => (int)Math.Min(c.Value, int.MaxValue), StringComparer.Ordinal));
}
