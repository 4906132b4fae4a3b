using Ixrito.Persistence;
using BriraBex.Application;

namespace BriraBex;

/// <summary>
/// The host's OWN outer-concept keys — home, settings control, the host's database control —
/// keyed under the reserved official prefix (OPERATING.md CFG-4). Every name below drayage
/// or ixrito declares is its OWN contract in its OWN Cloud type: the host orchestrates
/// them (exports, seeds, carves named projections) and writes no string of theirs.
/// </summary>
public static class HostKeys
{
    /// <summary>The profile's host settings file — the file a Home launch showed.</summary>
    public const string Home = "home";

    /// <summary>The settings-control window — a dedicated process, never a rung of ours.</summary>
    public const string Settings = "settings";

    /// <summary>The outer host chrome's database control — the host's OWN button, riding in
    /// every outer frame (OPERATING.md DLG-7).</summary>
    public const string Host = "host";
}
