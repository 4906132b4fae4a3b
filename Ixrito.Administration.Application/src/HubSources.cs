using System.Collections.Generic;

namespace Ixrito.Administration.Application;

/// <summary>
/// Which hub sources this host has bound — the monitor, when a health
/// source is bound, and none otherwise.
/// </summary>
public sealed class HubSources
{
    private readonly IHealthSource _health;

    public HubSources(IHealthSource health) => _health = health;

    /// <summary>The monitor source's name.</summary>
    public const string Monitor = "Monitor";

    /// <summary>The names of the sources that are bound.</summary>
    public IReadOnlyList<string> Bound
    {
        get
        {
            // An unbound health source means no sources at all, never a monitor that cannot
            // answer.
            if (!_health.IsBound)
            {
                return [];
            }
            // A new list each read, so a caller cannot change what the next caller sees.
            return [Monitor];
        }
    }
}
