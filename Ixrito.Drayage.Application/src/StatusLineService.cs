using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ixrito.Drayage.Application;

/// <summary>
/// The shell status line: a middle-dot list of the current yard name, the
/// drivers on duty, the current trips without a driver and the open money
/// ledger. Parts with no data are omitted, never faked.
/// </summary>
public sealed class StatusLineService
{
    private readonly DispatchService? _dispatch;
    private readonly IYardStore? _yards;
    private readonly YardSelection? _selection;
    private readonly IPostingLedger? _ledger;

    public StatusLineService(
        DispatchService? dispatch, IYardStore? yards, YardSelection? selection = null, IPostingLedger? ledger = null)
    {
        _dispatch = dispatch;
        _yards = yards;
        _selection = selection;
        _ledger = ledger;
    }

    /// <summary>The driver figure with its singular/plural fork.</summary>
    public static string DriversOnDuty(int n) => $"{n} {(n == 1 ? "driver" : "drivers")} on duty";

    public async Task<string> ReadAsync(string? yardId = null, CancellationToken ct = default)
    {
        var parts = new List<string>();
        if (_yards is not null)
        {
            // Sorting by Id with ordinal comparison makes the fallback yard the same whatever
            // order the store returns.
            var yards = (await _yards.ListAsync(ct).ConfigureAwait(false)).OrderBy(y => y.Id, StringComparer.Ordinal).ToList();
            // The order is: the requested yard, then the last opened, then the lowest Id. An
            // unknown id falls through instead of dropping the name.
            var current = yards.FirstOrDefault(y => y.Id == yardId)
                          ?? yards.FirstOrDefault(y => y.Id == _selection?.LastOpened)
                          ?? yards.FirstOrDefault();
            if (current is not null)
                parts.Add(current.Name);
        }

        // Both dispatch figures are added together and appear even when zero, so "0 drivers on
        // duty" still shows.
        if (_dispatch is not null)
        {
            var onDuty = (await _dispatch.OnDutyAsync(ct).ConfigureAwait(false)).Count;
            // This read is separate from the on-duty read, so the two counts may come from
            // different moments.
            var noDriver = (await _dispatch.BoardAsync(ct).ConfigureAwait(false))
                .Count(r => r.Trip.NeedsDriver);
            parts.Add(DriversOnDuty(onDuty));
            parts.Add($"{noDriver} current trips without a driver");
        }

        var ledgerName = _ledger?.Name;
        // A missing ledger or an empty name leaves the part out.
        if (!string.IsNullOrEmpty(ledgerName))
            parts.Add("ledger: " + ledgerName);

        // With no parts, the result is an empty string.
        return string.Join(" · ", parts);
    }
}
