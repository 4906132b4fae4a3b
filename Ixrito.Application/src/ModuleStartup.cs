using System.Linq;

namespace Ixrito.Application;

/// <summary>The host's whole module lifecycle in one place. This class only orders the steps:
/// <b>boots, seed, then loads</b>.</summary>
public static class ModuleStartup
{
    /// <summary>The container key the host's own <see cref="ModuleBoot"/> failure is reported under.
    /// Subsystem seams report under their module key; the host spans them all.</summary>
    public const string BootKey = "boot";

    /// <summary>Run once before the container is handed out: run each enabled module's boot, seed
    /// the collected installs, <b>then</b> start each worker. A boot or seeding fault is reported
    /// under <see cref="BootKey"/> and the workers are still started. Only enabled modules
    /// contribute.</summary>
    /// <param name="boots">The composition's boot descriptors, one per module.</param>
    /// <param name="composed">Filter on module keys; a boot it rejects is skipped. Null admits every boot.</param>
    /// <param name="loads">One worker start per subsystem seam.</param>
    /// <returns>The keys of the enabled modules once seeded; empty when boot/seeding faults.</returns>
    public static async Task<IReadOnlyList<string>> RunAsync(
        IEnumerable<IModuleBoot> boots,
        IEnumerable<ModuleLoad> loads,
        Func<string, bool>? composed,
        Action<string, Exception> failed,
        CancellationToken ct = default,
        BootOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(boots);
        ArgumentNullException.ThrowIfNull(loads);
        ArgumentNullException.ThrowIfNull(failed);

        // The filter is applied once and materialized so the boot run and the returned key list
        // see the same modules; a null filter admits every boot.
        var enabled = boots.Where(b => composed is null || composed(b.Module)).ToList();
        var installed = new List<string>();

        try
        {
            var seeded = await ModuleBoot.RunAsync(
                enabled,
                options?.Installs,
                options?.Reseed ?? false,
                options?.Clock,
                ct,
                options?.SchemaTimeout).ConfigureAwait(false);

            // Keys are added only after seeding returns, so a boot or seeding fault leaves the
            // list empty while the workers still start.
            installed.AddRange(enabled.Select(b => b.Module));

            // Reported only after seeding completed.
            options?.Seeded?.Invoke(seeded);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation requested by the caller skips worker startup entirely; a cancellation
            // not tied to ct falls through to the general handler and is reported as a fault.
            return installed;
        }
        catch (Exception ex)
        {
            // Reported under the host key, not a module key, because the boot run spans every
            // enabled module.
            failed(BootKey, ex);
        }

        // Workers start even after a boot fault, so one failing seed does not stop unrelated
        // subsystems.
        await LoadAsync(loads, failed, ct).ConfigureAwait(false);
        return installed;
    }

    /// <summary>Start every worker seam concurrently and wait for all of them. A fault in one is
    /// reported through <paramref name="failed"/> under that seam's <see cref="ModuleLoad.Key"/>
    /// and does not touch the others.</summary>
    public static async Task LoadAsync(
        IEnumerable<ModuleLoad> loads,
        Action<string, Exception> failed,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(loads);
        ArgumentNullException.ThrowIfNull(failed);

        // All seams start at once; WhenAll never throws here because every fault is caught per
        // seam.
        await Task.WhenAll(loads.Select(async module =>
        {
            try
            {
                await module.LoadAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Shutting down — not a fault.
            }
            catch (Exception ex)
            {
                // The fault is attributed to this seam's key and does not cancel the siblings.
                failed(module.Key, ex);
            }
        })).ConfigureAwait(false);
    }
}
