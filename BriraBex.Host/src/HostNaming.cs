using BriraBex.Application;

namespace BriraBex;

/// <summary>
/// What the names a composition asks for are, the first time there is nothing to ask of —
/// the practice-standard host concept (IXRITO_ENVIRONMENT / IXRITO_PRODUCT).
/// Interactive too: a double-clicked client lands in the SAME communications store the
/// service reads. Export writes only when something reaches remote — a local run names
/// nothing — and even then never over an explicit run's settings (the service takes them
/// from its unit file). An explicit value always wins: the production deployment sets them.
/// </summary>
public static class HostNaming
{
    /// <summary>The product this application ships under — the other practice-standard host
    /// concept, beside the environment, so one value names every store without repeating it.</summary>
    public const string Product = "brirabex";

    /// <summary>
    /// The host concepts a first run writes — product and environment, each when ours is empty:
    /// a profile still holding YESTERDAY's value is in that environment's world, and exporting
    /// product alone would point the two reads of this process into different stores. A profile
    /// with neither selects nothing, and naming that world is the operator's act
    /// (<see cref="MissingEnvironmentException"/>). Explicit values always win.
    /// </summary>
    public static IReadOnlyList<(string Variable, string Value)> ExportsFor(
        DrayageAppOptions options, IHostSettingsStore hostSettings, Func<string, string?> current)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(hostSettings);
        ArgumentNullException.ThrowIfNull(current);
        // A local run exports nothing at all, not even the product name.
        if (!options.ReachesRemote) return Array.Empty<(string, string)>();
        var writes = new List<(string, string)>();
        // A value already in the process wins; only a blank or whitespace variable is filled.
        if (string.IsNullOrWhiteSpace(current("IXRITO_PRODUCT"))) writes.Add(("IXRITO_PRODUCT", Product));
        // Environment has no shared macro behind it (ours or the practice's): export only what
        // the operator chose — leaving the variable empty is what makes a local default
        // impossible, and naming the world is the operator's act. Which is exactly why a bare
        // profile used to read its threads' stores from the service's world and its names'
        // from the default profile's.
        if (string.IsNullOrWhiteSpace(current("IXRITO_ENVIRONMENT")))
        {
            // Product is recorded before this check, but the whole list is discarded by the throw,
            // so nothing is exported partly.
            if (string.IsNullOrWhiteSpace(hostSettings.Get("host.environment")))
                throw new MissingEnvironmentException(options);
            writes.Add(("IXRITO_ENVIRONMENT", hostSettings.Get("host.environment")!));
        }
        return writes;
    }

    /// <summary>Writes the resulting concepts into the process's own variables (PLT-2).</summary>
    public static void Export(DrayageAppOptions options, IHostSettingsStore hostSettings,
        ProcessVariables variables)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // Every name is computed first, so a missing environment throws before any variable is
        // set.
        foreach (var (variable, value) in ExportsFor(options, hostSettings, variables.Get))
            variables.Set(variable, value);
    }
}
