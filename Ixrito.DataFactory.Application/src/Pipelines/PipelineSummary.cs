/*
 * Holds one pipeline's listing data and derives a median run duration and an enabled flag from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixrito.DataFactory.Application.Pipelines;

public sealed record PipelineSummary(
    string Id,
    string Folder,
    string? Source,
    string? Sink,
    string? Trigger,
    PipelineState State,
    DateTimeOffset? LastRunAt,
    IReadOnlyList<TimeSpan> LastTenDurations)
{
    /// <summary>
    /// Sorts the durations into a new array: an odd count takes the middle one, an even count
    /// averages the two middle tick values (2s and 4s give 3s), and an empty list gives null.
    /// </summary>
    public TimeSpan? Median => LastTenDurations.Count == 0 ? null
        : LastTenDurations.OrderBy(d => d).ToArray() is var s
          && s.Length % 2 == 1 ? s[s.Length / 2]
          : TimeSpan.FromTicks((s[s.Length / 2 - 1].Ticks + s[s.Length / 2].Ticks) / 2);

    /// <summary>
    /// Every state except Paused counts as enabled.
    /// </summary>
    public bool IsEnabled => State is not PipelineState.Paused;
}
