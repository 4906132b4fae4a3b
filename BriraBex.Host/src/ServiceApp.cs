namespace BriraBex;

/// <summary>The service's one graph: the headless graph method its batch runs — the same
/// method the composition-root runner lifts, so neither keeps a private host or hand-wired
/// pieces (.NOTES.md).</summary>
public static class ServiceApp
{
    /// <summary>The service's run-banner title — launch identity (OPERATING.md LN-5) names
    /// by it, and monitor telemetry names its own instance by it.</summary>
    public const string Title = "BriraBex Service";

    /// <summary>
    /// No interactive modules: the service composes only headless ones, and MonitorStorage among
    /// them is what lets it report faults.
    /// </summary>
    public static DrayageAppManifest Manifest { get; } = new DrayageAppManifest(
        Title: Title,
        ProfileDirectory: "drayage-service",
        Modules: Array.Empty<ModuleComposition>(),
        // Headless modules (OPERATING.md HOST-1) — no items in either client (DD3).
        Headless: new ModuleComposition[]
        {
            HeadlessModules.AccountingStorage, HeadlessModules.Communications,
            HeadlessModules.DataFactoryStorage, HeadlessModules.MonitorStorage,
        });
}
