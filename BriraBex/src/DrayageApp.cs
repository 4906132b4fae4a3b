using Ixrito;
using Ixrito.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace BriraBex;

/// <summary>
/// One app's complete composed state: its scene, shell, host, data directory and services.
/// </summary>
public sealed record DrayageApp(
    UiScene Scene,
    UiElement Shell,
    DrayageHostShell Host,
    string DataDir,
    HomeShell Home,
    HomeFormsWatcher Forms,
    IServiceProvider Services) : IDisposable
{
    public void Dispose()
    {
        // Cancel first so work watching the token stops before the forms watcher and services it
        // may use are disposed.
        Closing.Cancel();
        Forms.Dispose();
        if (Services is IDisposable d) d.Dispose();
        // Disposed last, since the watcher and services may still hold the token while they shut
        // down.
        Closing.Dispose();
    }
    /// <summary>Cancelled when this app is discarded.</summary>
    public CancellationTokenSource Closing { get; } = new();

    /// <summary>The loading indicator's bookkeeping, one per app.</summary>
    public PendingWork Pending { get; internal set; } = new((Action<Exception>?)null);

    /// <summary>
    /// Why this app is running on its local mirror instead of its cloud backend.
    /// Null when served live.
    /// </summary>
    public string? OfflineReason { get; internal set; }

    /// <summary>Which profile this app was composed from.</summary>
    public DrayageAppManifest Manifest { get; internal set; } = DrayageApps.User;

    /// <summary>The modules that booted, taken from the boot's seeds.</summary>
    public IReadOnlyList<string> BootedModules { get; private set; } = Array.Empty<string>();

    /// <summary>Summary of the boot. Logged at startup.</summary>
    public string BootLine { get; private set; } = string.Empty;

    /// <summary>The seeds that rode in on the modules that made it.</summary>
    public IReadOnlyList<ModuleSeed> Seeds { get; private set; } = Array.Empty<ModuleSeed>();

    /// <summary>
    /// Record the result of a boot, so readers use these rather than recomputing.
    /// </summary>
    internal void Booted(IReadOnlyList<ModuleSeed> seeds)
    {
        Seeds = seeds;
        BootedModules = [.. seeds.Select(s => s.Module)];
        BootLine = HostComposition.BootLine(seeds);
        Console.WriteLine("[" + Manifest.ProfileDirectory + "] " + BootLine);
    }

    /// <summary>
    /// Modules that failed to load. Each entry is the module's display name and
    /// the exception it raised. Read through <see cref="LoadFailures"/> for a snapshot.
    /// </summary>
    private readonly List<(string Module, Exception Error)> _loadFailures = new();

    public IReadOnlyList<(string Module, Exception Error)> LoadFailures
    {
        // Returns a copy taken under the lock, so callers can enumerate while another thread
        // records a failure.
        get { lock (_loadFailures) return _loadFailures.ToList(); }
    }

    internal void RecordLoadFailure(string module, Exception error)
    {
        // Only the add is locked; logging and the tooltip refresh run outside it.
        lock (_loadFailures) _loadFailures.Add((module, error));
        // With no logger factory registered the failure is still recorded and shown, just not
        // logged.
        Services.GetService<ILoggerFactory>()?
            .CreateLogger("BriraBex.Load")
            .LogError(error, "{Module} did not load", module);
        RefreshFooterTooltip();
    }

    /// <summary>
    /// The footer's tooltip lists the offline reason plus the first line of every
    /// load failure's message. Recomputed whenever either changes.
    /// </summary>
    internal void RefreshFooterTooltip()
    {
        var lines = new List<string>();
        if (OfflineReason is not null)
            lines.Add($"Offline: {OfflineReason}.");
        foreach (var (module, error) in LoadFailures)
            lines.Add($"{module} did not load: {error.Message.Split('\n')[0]}");
        // An empty tooltip when there is nothing to report.
        Host.Footer.Tooltip = lines.Count is 0 ? string.Empty : string.Join(Environment.NewLine, lines);
    }

    public IReadOnlyList<IHostedModule> Modules => Host.Modules;

    public void Resize(float width, float height)
    {
        Host.Bounds = SKRect.Create(0, 0, width, height);
        // Bounds must be set before laying out, since layout works from them.
        Host.Layout();
    }
}
