using System.Diagnostics;
using Ixrito.Accounting.Storage;
using Ixrito.Application;
using Ixrito.Communications.Storage;
using Ixrito.DataFactory.Storage;
using Ixrito.Monitor.Storage;
using Ixrito.Persistence;
using BriraBex.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Logs;

namespace BriraBex;

/// <summary>
/// Composes the application around its own graph method — the host's half of the one
/// path, beside the forms' and the service's (.NOTES.md). Each manifest batch is the exact
/// graph method its module ships; the host adds nothing but the singletons
/// every window shares and the shared telemetry record, while its boot — which seeds the
/// BUILT store set, loudly — runs from the claimed root. This is what put teeth on build
/// verification: until it ran, C1's seeding today was BuildModuleRegistrationTests asserting
/// that every MODULE keeps a seeding file, and the BUILD — the thing run it says it runs —
/// did not seed the builtins and did not stop an operator assigning one his own store. Built
/// in tests (BuildCompositionTests) hold the host's services pin to the forms'.
/// </summary>
public static class HostComposition
{
    /// <summary>
    /// Registers the seam every window is built from: the composition context and the two
    /// singletons they all share (<see cref="IHostSettingsStore"/>, the profile's settings
    /// store; <see cref="TimeProvider.System"/> — what a drop waits on is production time,
    /// never a test's). Returns the context the manifest's lanes are wired against.
    /// </summary>
    public static CompositionContext AddHostCore(IServiceCollection services, DrayageAppOptions options,
        IHostSettingsStore? hostSettings = null, ProcessVariables? variables = null)
    {
        // Both arguments are checked before anything is registered, so a null never leaves a
        // half-built collection behind.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        // A caller-supplied store wins; otherwise the profile's own file under options.DataDir is
        // read once here and shared as a singleton.
        hostSettings ??= ProfileHostSettings.For(options);
        services.AddSingleton(hostSettings);
        // Registered as the shared clock, which RunBootsAsync later resolves and passes to every
        // module boot.
        services.AddSingleton(TimeProvider.System);
        // Variables stay null here when none are given; AddManifest falls back to the real process
        // environment at export time.
        return new CompositionContext(options, hostSettings, variables);
    }

    /// <summary>
    /// Composes exactly the batches the manifest names, in order — the manifest is the ONE law
    /// (OPERATING.md PLT-3). What it does not name is absent by construction, services
    /// resolve by their own identities, and nothing here knows which applications exist.
    /// </summary>
    public static IServiceCollection AddManifest(IServiceCollection services, DrayageAppManifest manifest,
        CompositionContext context)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(context);
        // Validation runs before any export or registration, so a rejected manifest leaves both
        // the process variables and the service collection untouched.
        manifest.Validate();
        // Names are exported before any module registers, so a module that reads IXRITO_PRODUCT
        // or IXRITO_ENVIRONMENT while registering sees the final values; a missing environment
        // throws here.
        HostNaming.Export(context.Options, context.HostSettings, context.Variables ?? ProcessVariables.Environment);
        // Modules register in manifest order, then headless ones, so a later registration of the
        // same service type overrides an earlier one on single resolution.
        foreach (var module in manifest.Modules)
            module.Register(services, context);
        foreach (var headless in manifest.HeadlessModules)
            headless.Register(services, context);
        return services;
    }

    /// <summary>
    /// Whether this manifest reports faults anywhere — a composed module seeds the Monitor
    /// store, which is what sinks faults. A manifest with no Monitor-seeding module reports
    /// none, and for it <see cref="AddFaultCapture(IServiceCollection, DrayageAppManifest)"/>
    /// registers nothing and leaves logging untouched (OPERATING.md MON-5).
    /// </summary>
    public static bool ReportsFaults(DrayageAppManifest manifest) =>
        manifest.Modules.Concat(manifest.HeadlessModules).Any(m => m.Key == "monitor");

    /// <summary>
    /// Registers the sink for Warning-and-above log records on the composed provider —
    /// <see cref="MonitorTelemetry.Capture"/>, the same wiring each executable used to
    /// inline (OPERATING.md MON-5). A no-op for a manifest that reports no faults.
    /// </summary>
    public static IServiceCollection AddFaultCapture(IServiceCollection services,
        DrayageAppManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(manifest);
        // Without a "monitor" module there is no IFaultStore to resolve, so registering the
        // factory would fail at first log; logging is left untouched.
        if (!ReportsFaults(manifest)) return services;
        // The factory is resolved lazily, so the fault store only has to exist once the provider
        // is built, not when this is called.
        services.AddSingleton<ILoggerFactory>(sp =>
            MonitorTelemetry.Capture(sp.GetRequiredService<Ixrito.Monitor.Application.IFaultStore>(),
                manifest.Title, version: null, minimumLevel: LogLevel.Warning,
                time: null,
                // Telemetry is secondary (OPERATING.md MON-5): a sink that cannot be written
                // is logged, never thrown at a host that opens and logs faults.
                captureFailed: CaptureFailed(manifest)));
        return services;
    }

    /// <summary>
    /// The same registration at configure-time — the service adds telemetry without
    /// building a provider, and already reads host.log from configuration (HOST-1).
    /// </summary>
    public static ILoggingBuilder AddFaultCapture(ILoggingBuilder logging, DrayageAppManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(logging);
        ArgumentNullException.ThrowIfNull(manifest);
        // Same guard as the provider overload: no monitor module means no exporter and no
        // dependency on IFaultStore.
        if (!ReportsFaults(manifest)) return logging;
        logging.AddOpenTelemetry(options =>
        {
            options.IncludeFormattedMessage = true;
            options.IncludeScopes = true;
            options.SetResourceBuilder(MonitorTelemetry.Describe(manifest.Title));
            // Batched export keeps a slow fault store off the logging thread; the store is
            // resolved from the built provider when the processor is created.
            options.AddProcessor(sp => new OpenTelemetry.BatchLogRecordExportProcessor(
                new MonitorLogExporter(sp.GetRequiredService<Ixrito.Monitor.Application.IFaultStore>(),
                    LogLevel.Warning, captureFailed: CaptureFailed(manifest))));
        });
        return logging;
    }

    /// <summary>
    /// Failures go to Trace rather than ILogger, since logging them through the captured pipeline
    /// could feed the failing sink again.
    /// </summary>
    private static Action<Exception> CaptureFailed(DrayageAppManifest manifest) =>
        error => Trace.TraceWarning(
            $"{manifest.Title}: a fault could not be written to Monitor: {error.Message}");

    /// <summary>
    /// Runs every module's <see cref="IModuleBoot"/> whose module is LIVE for this profile, in
    /// manifest order, against its own stores — the seed SET is returned whole (a first
    /// solution seeds two, Accounting first because the reversing entry echoes its numbering
    /// template). <c>connectionFor</c> is the operator's connection under the module's OWN
    /// name: what the loud settings page promises, what one Mongo holding two modules' stores
    /// means, and what keeps one module's boot out of another's when the two are pointed
    /// apart. Unlit modules' boots are never run — the one write their connections must
    /// not reach (CFG-6).
    /// </summary>
    public static async Task<IReadOnlyList<ModuleSeed>> RunBootsAsync(IServiceProvider services,
        Func<string, string?> connectionFor, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(connectionFor);
        // A module with no connection is filtered out, so its boot never runs and nothing is
        // written through it.
        var boots = services.GetServices<IModuleBoot>()
                            .Where(b => connectionFor(b.Module) is not null).ToList();
        var record = new HostInstallRecord(services, connectionFor);
        // LIVE, not first-boot (CFG-6 closing): a fresh store takes the DEFAULT rungs, while a
        // settings change — however the operator made it — is told once, at the next start, in
        // the world where the module has always been live. Settings for a module that is not
        // lit stay on file and are never installed into; versions provision no database, so
        // that this cannot aim an install at a database the module has no code against.
        return await ModuleBoot.RunAsync(boots, record, liveOnFirstBoot: false,
            time: services.GetService<TimeProvider>(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The one boot line each runner keeps — what an operator greps Tools/out for. Every seed
    /// this run wrote, in module order; a seed is its module and its version, never a version
    /// alone.
    /// </summary>
    public static string BootLine(IReadOnlyList<ModuleSeed> seeds)
    {
        ArgumentNullException.ThrowIfNull(seeds);
        // An empty set still yields a line, so the grep for "boot:" always finds one per run.
        return seeds.Count == 0 ? "boot: nothing composed" : "boot: " + string.Join("; ", seeds);
    }
}
