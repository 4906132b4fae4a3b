/*
 * Builds the Data Factory module and exposes it to a host. The hosted module's constructor checks
 * its dependencies and calls Compose, which creates every page and the shell, subscribes local
 * async handlers to their events, and returns the finished DataFactoryApp. Background work from
 * those handlers is passed to one PendingWork through Track. Data reads continue off the UI frame
 * after ConfigureAwait(false), and FrameSwitch.SwitchTo(ui) returns to the frame before controls
 * are touched. The registration class adds the services and the module as a singleton
 * IHostedModule that can also be resolved as its concrete type.
 */
using Ixrito;
using Ixrito.Application;
using Ixrito.DataFactory.Alerts;
using Ixrito.DataFactory.Application;
using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.Datasets;
using Ixrito.DataFactory.Application.Home;
using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Notebooks;
using Ixrito.DataFactory.Application.Pipelines;
using Ixrito.DataFactory.Application.Shell;
using Ixrito.DataFactory.Application.Triggers;
using Ixrito.DataFactory.Builder;
using Ixrito.DataFactory.Datasets;
using Ixrito.DataFactory.Home;
using Ixrito.DataFactory.LinkedServices;
using Ixrito.DataFactory.Monitoring;
using Ixrito.DataFactory.Notebooks;
using Ixrito.DataFactory.Pipelines;
using Ixrito.DataFactory.Shared;
using Ixrito.DataFactory.Triggers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.DataFactory;

/// <summary>
/// The Data Factory module: composes the application (profile stores + services) with the
/// presentation (shell + pages) and exposes it through the uniform app contract.
/// </summary>
public sealed class DataFactoryHostedModule : IHostedModule
{
    /// <summary>
    /// Built once in the constructor; Shell and App both read from this instance.
    /// </summary>
    private readonly DataFactoryApp _app;

    /// <summary>
    /// The shell description and the dispatcher are optional; a null dispatcher is stored on each
    /// page's Ui and passed to every FrameSwitch.SwitchTo call as it is.
    /// </summary>
    public DataFactoryHostedModule(
        DataFactoryAppOptions options,
        IPipelineStore pipelines,
        ILinkedServiceStore linkedServices,
        DataFactoryServices services,
        ShellDescription? shellDescription = null, FrameDispatcher? dispatcher = null)
    {
        // Only the four required dependencies are checked; the optional ones may be null.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(pipelines);
        ArgumentNullException.ThrowIfNull(linkedServices);
        ArgumentNullException.ThrowIfNull(services);
        _app = Compose(options, pipelines, linkedServices, services, shellDescription, dispatcher);
    }

    /// <summary>
    /// A fixed lowercase identifier, separate from the display Label.
    /// </summary>
    public string Key => "datafactory";

    public string Label => "Data Factory";

    public IconGlyph Glyph => IconGlyph.Pipeline;

    public ModuleShell Shell => _app.Shell;

    public DataFactoryApp App => _app;

    /// <summary>
    /// The pipeline list is refreshed before the status strip, and the strip reads the stores
    /// directly. After LoadAsync both show data from the same load.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        await _app.Pipelines.RefreshAsync(ct).ConfigureAwait(false);
        await _app.RefreshStatusAsync(ct).ConfigureAwait(false);
    }

    private static DataFactoryApp Compose(
        DataFactoryAppOptions options,
        IPipelineStore pipelineStore,
        ILinkedServiceStore linkedServiceStore,
        DataFactoryServices s,
        ShellDescription? shellDescription,
        FrameDispatcher? ui)
    {
        // CreateDirectory does nothing if the directory already exists, so composing the module
        // more than once over the same DataDir is harmless.
        Directory.CreateDirectory(options.DataDir);

        // One sink owns every fault of work that runs outside a dialog.
        var pending = new PendingWork();
        // Local aliases for the services, so the handlers below can capture them.
        var pipelineService = s.Pipelines;
        var graphService = s.Graphs;
        var datasetService = s.Datasets;
        var serviceService = s.LinkedServices;
        var triggerService = s.Triggers;
        var alertService = s.Alerts;
        var monitoring = s.Monitoring;
        var home = s.Home;

        // Pages that list data take their service here. The run detail, dataset detail and builder
        // pages take none and are filled later through Show.
        var homePage = new HomePage(home);
        var pipelines = new PipelinesPage(pipelineService);
        var datasets = new DatasetsPage(datasetService);
        var services = new LinkedServicesPage(serviceService);
        var triggers = new TriggersPage(triggerService);
        var monitoringPage = new MonitoringPage(monitoring);
        var alerts = new AlertsPage(alertService);
        var settings = new SettingsStubPage();
        var runDetail = new RunDetailPage();
        var datasetDetail = new DatasetDetailPage();
        var builder = new BuilderPage();
        var notebooks = new NotebooksPage(s.Notebooks);
        var shell = new DataFactoryShell(shellDescription);

        // Their reads finish off the frame; each page fills itself back on it.
        homePage.Ui = ui;
        // The run detail, dataset detail, builder and settings pages get no Ui. They are only
        // filled by handlers that have already switched back to the frame.
        pipelines.Ui = ui;
        datasets.Ui = ui;
        services.Ui = ui;
        triggers.Ui = ui;
        monitoringPage.Ui = ui;
        alerts.Ui = ui;
        notebooks.Ui = ui;

        // Assigned at the end of Compose, before any of the wiring below can run.
        DataFactoryApp app = null!;

        // The shell raises what the user did and the composition decides.
        UiScene Scene() => shell.Scene
            ?? app?.Scene
            ?? throw new InvalidOperationException(
                "Data Factory's shell is in no scene: a host renders it in its tree, or apps/DataFactory calls DataFactoryApp.Mount(scene).");

        // The shell's New Pipeline button raises the same request the New button on the
        // Pipelines page does, so the dialog is one code path wherever it is asked for from.
        pipelines.NewPipelineRequested += ShowNewPipeline;
        // Both buttons share one handler, so the dialog is built the same way from either place.
        shell.NewPipelineInvoked += ShowNewPipeline;

        void ShowNewPipeline()
        {
            // A new dialog is created for each request. Its Created event starts a
            // refresh-then-select that the pending sink tracks.
            var dialog = new NewPipelineDialog(pipelineService, pending);
            dialog.Created += created => pending.Track(RefreshThenSelect(created.Id));
            Scene().ShowDialog(dialog);
        }

        pipelines.DeleteRequested += pipeline =>
        {
            // The dialog receives the count of the pipeline's LastTenDurations list together with
            // the pipeline itself.
            var dialog = new DeletePipelineDialog(pipelineService, pending, pipeline, pipeline.LastTenDurations.Count);
            dialog.Deleted += _ => pending.Track(RefreshPipelineListAsync());
            Scene().ShowDialog(dialog);
        };
        // Each handler hands its task to pending.Track rather than awaiting it, so the event
        // returns at once and any fault goes to the shared sink.
        pipelines.PublishAllRequested += () => pending.Track(PublishAllPipelinesAsync());
        pipelines.FilterChanged += () => pending.Track(pipelines.RefreshAsync());
        pipelines.SelectionChanged += () => pending.Track(pipelines.BindDetailAsync());
        pipelines.TriggerNowRequested += pipeline => pending.Track(TriggerRunAsync(pipeline.Id));
        pipelines.BuilderRequested += pipeline => pending.Track(OpenBuilderAsync(pipeline.Id));
        // Runs are reached by selecting the Monitoring destination and then switching that page to
        // its Runs tab, in that order.
        pipelines.RunsRequested += () =>
        {
            shell.SelectDestination("Monitoring");
            monitoringPage.ShowTab("Runs");
        };

        // One run refresh in flight at a time: two overlapping refreshes could complete out
        // of order and leave the Monitoring surfaces showing the older snapshot.
        var runRefreshGate = new object();
        // The tail starts as a completed task, so the first refresh runs immediately.
        var runRefreshTail = Task.CompletedTask;
        // Both run start and run completion refresh the run surfaces through the same serialized
        // chain.
        s.Runs.RunStarted += _ => pending.Track(RefreshRunSurfacesAsync());
        s.Runs.RunCompleted += (_, _) => pending.Track(RefreshRunSurfacesAsync());

        Task RefreshRunSurfacesAsync()
        {
            // The lock makes reading and replacing the tail a single step. If refresh A is queued
            // and then B, B awaits A before running its own RefreshAllAsync, so B's snapshot is
            // always the one left on screen.
            lock (runRefreshGate) return runRefreshTail = ChainRefreshAsync(runRefreshTail);
        }

        async Task ChainRefreshAsync(Task previous)
        {
            // A failed refresh must not wedge the chain.
            try { await previous.ConfigureAwait(false); } catch { }
            // Runs after the previous refresh has finished, whether that refresh succeeded or
            // failed.
            await RefreshAllAsync().ConfigureAwait(false);
        }

        // Refresh the surfaces a run changes: pipelines, monitoring and alerts.
        async Task RefreshAllAsync()
        {
            // The service counts are fetched first because the monitoring page needs them.
            var (reachable, total) = await GetServiceCountsAsync().ConfigureAwait(false);
            await pipelines.RefreshAsync().ConfigureAwait(false);
            await monitoringPage.RefreshAsync(reachable, total).ConfigureAwait(false);
            await alerts.RefreshAsync().ConfigureAwait(false);
        }

        async Task PublishAllPipelinesAsync()
        {
            // Publishing is followed by the list and status refresh, so the list reflects the
            // published state.
            await pipelineService.PublishAllAsync().ConfigureAwait(false);
            await RefreshPipelineListAsync().ConfigureAwait(false);
        }

        // Select a just-created pipeline AFTER its row exists.
        async Task RefreshThenSelect(string id)
        {
            // The refresh must finish before selection, or the new row would not be there to
            // select.
            await RefreshPipelineListAsync().ConfigureAwait(false);
            await FrameSwitch.SwitchTo(ui);
            // SelectById returns false when no row has that id, for example when the current
            // filter hides it. The detail is then left unbound.
            if (pipelines.SelectById(id))
            {
                await pipelines.BindDetailAsync().ConfigureAwait(false);
            }
        }

        // The row menu's Build flow: load the persisted graph, show it in the builder, flip
        // the shell sidebar to Builder.
        async Task OpenBuilderAsync(string pipelineId)
        {
            // The detail is fetched only when a graph exists. Without a graph the builder keeps
            // its previous content, but the sidebar still switches to Builder.
            var graph = await graphService.GraphAsync(pipelineId).ConfigureAwait(false);
            var detail = graph is null ? null : await pipelineStore.DetailAsync(pipelineId).ConfigureAwait(false);
            await FrameSwitch.SwitchTo(ui);
            if (graph is not null)
            {
                builder.Show(graph, detail);
            }

            shell.SelectDestination("Builder");
        }

        async Task RefreshPipelineListAsync()
        {
            // Refreshes the page first, then the status strip text built from the stores.
            await pipelines.RefreshAsync().ConfigureAwait(false);
            await RefreshStatusAsync(CancellationToken.None).ConfigureAwait(false);
        }

        async Task TriggerRunAsync(string pipelineId)
        {
            // The run is started with the "Manual" label, and the tracked task lasts until the run
            // completes. Surfaces are refreshed by the RunStarted and RunCompleted handlers, not
            // here.
            var started = await s.Runs.StartAsync(pipelineId, "Manual").ConfigureAwait(false);
            await started.Completion.ConfigureAwait(false); // run events refresh the fan-out
        }

        datasets.FilterChanged += () => pending.Track(datasets.RefreshAsync());
        datasets.SelectionChanged += () => pending.Track(datasets.BindDetailAsync());
        // Opens an informational dialog and does no tracked work.
        datasets.LinkSourceRequested += () => Scene().ShowDialog(new NotBuiltDialog("Link a source",
            "Linking a source is agent-driven and is not wired yet. Datasets appear here once an agent registers one."));

        services.SelectionChanged += () => pending.Track(services.BindDetailAsync());
        services.TestAllRequested += () => pending.Track(TestAllServicesAsync());
        services.TestOneRequested += id => pending.Track(TestServiceAsync(id));

        triggers.SelectionChanged += () => pending.Track(triggers.BindDetailAsync());
        triggers.ToggleRequested += trigger => pending.Track(ToggleTriggerAsync(trigger));
        triggers.EditRequested += trigger =>
        {
            var dialog = new TriggerEditorDialog(triggerService, pending, trigger);
            dialog.Saved += _ => pending.Track(triggers.RefreshAsync());
            Scene().ShowDialog(dialog);
        };
        triggers.DeleteRequested += trigger =>
        {
            var dialog = new DeleteTriggerDialog(triggerService, pending, trigger);
            dialog.Deleted += _ => pending.Track(triggers.RefreshAsync());
            Scene().ShowDialog(dialog);
        };

        alerts.FilterChanged += () => pending.Track(alerts.RefreshAsync());
        alerts.SelectionChanged += () => pending.Track(alerts.BindDetailAsync());
        alerts.AcknowledgeRequested += alert => pending.Track(AcknowledgeAlertAsync(alert));
        // The alert argument is ignored; every alert opens the Pipelines destination.
        alerts.OpenTargetRequested += _ => shell.SelectDestination("Pipelines");

        notebooks.NotBuiltRequested += (what, why) => Scene().ShowDialog(new NotBuiltDialog(what, why));

        homePage.AllRunsRequested += () =>
        {
            shell.SelectDestination("Monitoring");
            monitoringPage.ShowTab("Runs");
        };
        // The chosen run is ignored, so this behaves exactly like AllRunsRequested.
        homePage.OpenRunRequested += _ =>
        {
            shell.SelectDestination("Monitoring");
            monitoringPage.ShowTab("Runs");
        };
        // Run detail is shown with ShowPage rather than as a destination, so it has no entry in
        // the pages map and does not change the sidebar selection.
        monitoringPage.OpenRunRequested += run =>
        {
            runDetail.Show(run);
            shell.ShowPage(runDetail);
        };
        runDetail.BackRequested += () =>
        {
            // Going back re-shows the existing monitoring page and puts it on the Runs tab.
            shell.ShowPage(monitoringPage);
            monitoringPage.ShowTab("Runs");
        };
        runDetail.RerunRequested += run => Scene().ShowDialog(new NotBuiltDialog(
            "Re-run from failed", $"Re-running {run.Id} from its failed activity is not wired yet — it needs the run executor, not just the run store."));
        runDetail.LogsRequested += _ => Scene().ShowDialog(new NotBuiltDialog(
            "Logs", "Log streaming is a stub in the design and is not wired yet."));

        datasets.OpenSchemaRequested += id => pending.Track(OpenDatasetDetailAsync(id));
        datasetDetail.BackRequested += () => shell.ShowPage(datasets);

        async Task OpenDatasetDetailAsync(string id)
        {
            var detail = await datasetService.DetailAsync(id).ConfigureAwait(false);
            await FrameSwitch.SwitchTo(ui);
            // A null detail, such as an id that no longer resolves, leaves the current page in
            // place.
            if (detail is not null)
            {
                datasetDetail.Show(detail);
                shell.ShowPage(datasetDetail);
            }
        }

        async Task AcknowledgeAlertAsync(Alert alert)
        {
            // The new value is the opposite of the alert's state when its event was raised.
            // Acknowledging an already acknowledged alert therefore clears the acknowledgement.
            await alertService.SetAcknowledgedAsync(alert.Id, !alert.Acknowledged).ConfigureAwait(false);
            await alerts.RefreshAsync().ConfigureAwait(false);
        }

        async Task ToggleTriggerAsync(TriggerSummary trigger)
        {
            // Flips the enabled state as captured in the trigger summary, then reloads the list.
            await triggerService.SetEnabledAsync(trigger.Id, !trigger.Enabled).ConfigureAwait(false);
            await triggers.RefreshAsync().ConfigureAwait(false);
        }

        async Task TestServiceAsync(string id)
        {
            // The status strip is refreshed as well, because it is built from the linked service
            // store.
            await serviceService.TestAsync(id).ConfigureAwait(false);
            await services.RefreshAsync().ConfigureAwait(false);
            await RefreshStatusAsync(CancellationToken.None).ConfigureAwait(false);
        }

        async Task TestAllServicesAsync()
        {
            await serviceService.TestAllAsync().ConfigureAwait(false);
            await services.RefreshAsync().ConfigureAwait(false);
            await RefreshStatusAsync(CancellationToken.None).ConfigureAwait(false); // service health drives statuses
        }

        // Keys are destination names compared ordinally, so case matters. They must match the
        // shell's destinations and the cases in RefreshForDestinationAsync. Unknown destinations
        // get a stub page added on first selection.
        var pages = new Dictionary<string, UiElement>(StringComparer.Ordinal)
        {
            ["Home"] = homePage,
            ["Pipelines"] = pipelines,
            ["Builder"] = builder,
            ["Notebooks"] = notebooks,
            ["Datasets"] = datasets,
            ["Linked services"] = services,
            ["Triggers"] = triggers,
            ["Monitoring"] = monitoringPage,
            ["Alerts"] = alerts,
            ["Settings"] = settings
        };

        // Every navigation shows the page for the destination and then refreshes it, as one
        // tracked task.
        shell.Nav.SelectionChanged += _ => pending.Track(OnNavigatedAsync());

        // Each edit saves the whole graph it is given, with no batching.
        builder.GraphEdited += graph => pending.Track(graphService.SaveAsync(graph));
        builder.AskChatRequested += selected => Scene().ShowDialog(new NotBuiltDialog(
            "Ask Chat", selected is null
                ? "Publishing context to Ixrito Chat is not wired yet. Authoring goes through Chat; this screen only publishes context and reviews proposals."
                : $"Publishing context for {selected} to Ixrito Chat is not wired yet."));
        builder.TriggerRequested += () => Scene().ShowDialog(new NotBuiltDialog(
            "Trigger", "Attaching or editing a trigger from the flow is not wired yet. Triggers has the full editor."));
        // Home is the initial page, and the status text stays empty until the first status
        // refresh, for example from LoadAsync.
        shell.ShowPage(homePage);
        shell.SelectDestination("Home");
        shell.Status.Text = "";

        // The app is assigned here, after all the subscriptions. Handlers that read app through
        // Scene() run only after that.
        app = new DataFactoryApp(shell, homePage, pipelines, builder, notebooks, datasets, services,
            triggers, monitoringPage, alerts, runDetail, datasetDetail, settings, pending, options.DataDir)
        {
            StatusRefresh = RefreshStatusAsync,
            Accelerators = HandleModuleKey
        };
        // The local functions declared below this return are still in scope for every handler
        // above.
        return app;

        // The Builder pane's canvas listens while it is selected; everywhere else the rail
        // toggle keeps its accelerator.
        bool HandleModuleKey(KeyEvent e)
        {
            // The builder's canvas gets the key first, but only while the builder is the page on
            // screen. If it handles the key, nothing else runs.
            if (ReferenceEquals(shell.CurrentPage, builder) && builder.HandleKey(e))
            {
                return true;
            }

            // Any key that is not B, and is not handled by the builder, is passed back to the
            // host.
            if (e.Key != Ixrito.Key.B)
            {
                return false;
            }

            shell.ToggleRail();
            return true;
        }

        async Task RefreshStatusAsync(CancellationToken ct)
        {
            // The text is built off the frame from both stores. Only setting the label happens
            // back on the frame.
            var text = await StatusStrip.TextAsync(pipelineStore, linkedServiceStore, ct).ConfigureAwait(false);
            await FrameSwitch.SwitchTo(ui);
            shell.Status.Text = text;
        }

        // A destination with no page gets a stub page the first time it is selected.
        async Task OnNavigatedAsync()
        {
            var destination = shell.SelectedDestination;
            // With no destination selected, nothing is shown or refreshed.
            if (destination is null)
            {
                return;
            }

            if (!pages.TryGetValue(destination, out var page))
            {
                page = new StubPage(destination, $"{destination} has no page wired to it yet.");
                // The stub is cached, so selecting the same unknown destination again reuses it.
                pages[destination] = page;
            }

            shell.ShowPage(page);
            await RefreshForDestinationAsync(destination).ConfigureAwait(false);
        }

        async Task RefreshForDestinationAsync(string destination)
        {
            // The counts are fetched for every destination, although only Home and Monitoring use
            // them.
            var (reachable, total) = await GetServiceCountsAsync().ConfigureAwait(false);
            switch (destination)
            {
                case "Home":
                    await homePage.RefreshAsync(reachable, total).ConfigureAwait(false);
                    break;
                case "Pipelines":
                    await pipelines.RefreshAsync().ConfigureAwait(false);
                    break;
                case "Builder":
                    // Filled only while the builder is empty, so a graph opened through the row
                    // menu is not replaced.
                    if (builder.Graph is null)
                    {
                        // Builder has no pipeline-selection source of its own yet; show the
                        // first persisted pipeline's graph rather than an empty canvas.
                        var first = (await pipelineService.ListAsync().ConfigureAwait(false)).Rows.FirstOrDefault();
                        // If the list is empty or the first pipeline has no graph, the canvas
                        // stays empty.
                        if (first is not null && await graphService.GraphAsync(first.Id).ConfigureAwait(false) is { } graph)
                        {
                            var detail = await pipelineStore.DetailAsync(first.Id).ConfigureAwait(false);
                            await FrameSwitch.SwitchTo(ui);
                            builder.Show(graph, detail);
                        }
                    }
                    break;
                case "Datasets":
                    await datasets.RefreshAsync().ConfigureAwait(false);
                    break;
                case "Linked services":
                    await services.RefreshAsync().ConfigureAwait(false);
                    break;
                case "Triggers":
                    await triggers.RefreshAsync().ConfigureAwait(false);
                    break;
                case "Monitoring":
                    await monitoringPage.RefreshAsync(reachable, total).ConfigureAwait(false);
                    break;
                case "Alerts":
                    await alerts.RefreshAsync().ConfigureAwait(false);
                    break;
                case "Notebooks":
                    await notebooks.RefreshAsync().ConfigureAwait(false);
                    // Settings and stub destinations match no case and get no refresh.
                    break;
            }
        }

        async Task<(int Reachable, int Total)> GetServiceCountsAsync()
        {
            var services = await serviceService.ListAsync().ConfigureAwait(false);
            // Only services whose health is exactly Healthy count as reachable. With 5 services of
            // which 3 are healthy, this returns (3, 5).
            return (services.Count(s => s.Health == ServiceHealth.Healthy), services.Count);
        }
    }
}

/// <summary>Registers the Data Factory module composition into the host.</summary>
public static class DataFactoryModuleRegistration
{
    public static IServiceCollection AddDataFactoryModule(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        DataFactoryServiceRegistration.AddDataFactoryServices(services);
        // TryAdd leaves any DataFactoryServices registration that already exists in place.
        services.TryAddSingleton<DataFactoryServices>();

        // TryAddEnumerable skips a second identical descriptor, so calling this method twice still
        // registers the module once.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedModule, DataFactoryHostedModule>());
        // The concrete registration resolves the same singleton from the IHostedModule list.
        // Single throws if there are none or more than one.
        services.TryAddSingleton(sp =>
            sp.GetServices<IHostedModule>().OfType<DataFactoryHostedModule>().Single());

        return services;
    }
}
