using Ixrito.Application;
using Ixrito.DataFactory.Alerts;
using Ixrito.DataFactory.Builder;
using Ixrito.DataFactory.Datasets;
using Ixrito.DataFactory.Home;
using Ixrito.DataFactory.LinkedServices;
using Ixrito.DataFactory.Monitoring;
using Ixrito.DataFactory.Notebooks;
using Ixrito.DataFactory.Pipelines;
using Ixrito.DataFactory.Triggers;
using SkiaSharp;

namespace Ixrito.DataFactory;

/// <summary>
/// The assembled Data Factory app subtree: the shell plus one instance of each of the
/// ten top-level pages, the two detail pages, and the settings stub, sharing one
/// <see cref="PendingWork"/>, and — on mount — the root, the dark background, and its
/// global accelerator chain.
/// </summary>
public sealed record DataFactoryApp
{
    /// <summary>
    /// Arguments are stored as given, without validation. Keep this parameter order in step with
    /// Deconstruct, since callers build and take apart the record by position.
    /// </summary>
    public DataFactoryApp(
        DataFactoryShell Shell,
        HomePage Home,
        PipelinesPage Pipelines,
        BuilderPage Builder,
        NotebooksPage Notebooks,
        DatasetsPage Datasets,
        LinkedServicesPage LinkedServices,
        TriggersPage Triggers,
        MonitoringPage Monitoring,
        AlertsPage Alerts,
        RunDetailPage RunDetail,
        DatasetDetailPage DatasetDetail,
        SettingsStubPage Settings,
        PendingWork PendingWork,
        string DataDir)
    {
        this.Shell = Shell;
        this.Home = Home;
        this.Pipelines = Pipelines;
        this.Builder = Builder;
        this.Notebooks = Notebooks;
        this.Datasets = Datasets;
        this.LinkedServices = LinkedServices;
        this.Triggers = Triggers;
        this.Monitoring = Monitoring;
        this.Alerts = Alerts;
        this.RunDetail = RunDetail;
        this.DatasetDetail = DatasetDetail;
        this.Settings = Settings;
        this.PendingWork = PendingWork;
        this.DataDir = DataDir;
    }

    public DataFactoryShell Shell { get; init; }
    public HomePage Home { get; init; }
    public PipelinesPage Pipelines { get; init; }
    public BuilderPage Builder { get; init; }
    public NotebooksPage Notebooks { get; init; }
    public DatasetsPage Datasets { get; init; }
    public LinkedServicesPage LinkedServices { get; init; }
    public TriggersPage Triggers { get; init; }
    public MonitoringPage Monitoring { get; init; }
    public AlertsPage Alerts { get; init; }
    public RunDetailPage RunDetail { get; init; }
    public DatasetDetailPage DatasetDetail { get; init; }
    public SettingsStubPage Settings { get; init; }

    /// <summary>The save / discard / create-item bar's intent slot.</summary>
    public PendingWork PendingWork { get; init; }

    /// <summary>The persistence directory (notebook files); "" = repository default.</summary>
    public string DataDir { get; init; }

    /// <summary>The scene this app is mounted on; null before <see cref="Mount"/>.</summary>
    public UiScene? Scene { get; private set; }

    /// <summary>
    /// The global accelerator handler installed on the scene at mount; by default it
    /// handles no key.
    /// </summary>
    public System.Func<KeyEvent, bool> Accelerators { get; internal init; } = _ => false;

    /// <summary>
    /// Mounts the app onto <paramref name="scene"/>: root, dark background, accelerators.
    /// Mounting a second app on one scene throws.
    /// </summary>
    public void Mount(UiScene scene)
    {
        System.ArgumentNullException.ThrowIfNull(scene);
        // Mounting again on the same scene is allowed and reapplies root, background and
        // accelerators; only a different scene throws. A with-expression copy keeps Scene, so the
        // copy also counts as mounted.
        if (Scene is { } existing && !ReferenceEquals(existing, scene))
        {
            throw new System.InvalidOperationException("Data Factory is already mounted on another scene.");
        }

        scene.Root = Shell;
        // The color is read once, from the theme current at mount time; a later theme change needs
        // another mount to take effect.
        scene.Background = Theme.Current.Color.AppBackground;
        // Accelerators is init-only, so the handler chosen at construction is the one every mount
        // installs. The default returns false for every key, leaving each key unhandled.
        scene.AcceleratorHandler = Accelerators;
        // Recorded last, so if any scene setter above throws, Scene keeps its previous value.
        Scene = scene;
    }

    /// <summary>
    /// Reloads the sidebar's status-bar counts (unsaved, running, succeeded, failed, filter).
    /// Supplied by the composition root; by default it does nothing.
    /// </summary>
    internal System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> StatusRefresh { get; init; }
        = _ => System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// Reloads the sidebar's status-bar counts (unsaved, running, succeeded, failed, filter)
    /// through <see cref="StatusRefresh"/>.
    /// </summary>
    public System.Threading.Tasks.Task RefreshStatusAsync(System.Threading.CancellationToken ct = default)
        => StatusRefresh(ct);

    /// <summary>
    /// Same order as the constructor. Scene, Accelerators and StatusRefresh are not returned, but
    /// record equality still compares them.
    /// </summary>
    public void Deconstruct(
        out DataFactoryShell Shell,
        out HomePage Home,
        out PipelinesPage Pipelines,
        out BuilderPage Builder,
        out NotebooksPage Notebooks,
        out DatasetsPage Datasets,
        out LinkedServicesPage LinkedServices,
        out TriggersPage Triggers,
        out MonitoringPage Monitoring,
        out AlertsPage Alerts,
        out RunDetailPage RunDetail,
        out DatasetDetailPage DatasetDetail,
        out SettingsStubPage Settings,
        out PendingWork PendingWork,
        out string DataDir)
    {
        Shell = this.Shell;
        Home = this.Home;
        Pipelines = this.Pipelines;
        Builder = this.Builder;
        Notebooks = this.Notebooks;
        Datasets = this.Datasets;
        LinkedServices = this.LinkedServices;
        Triggers = this.Triggers;
        Monitoring = this.Monitoring;
        Alerts = this.Alerts;
        RunDetail = this.RunDetail;
        DatasetDetail = this.DatasetDetail;
        Settings = this.Settings;
        PendingWork = this.PendingWork;
        DataDir = this.DataDir;
    }
}
