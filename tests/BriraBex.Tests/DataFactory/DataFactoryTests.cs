/*
 * Exercises the data factory module end to end: each test builds a service provider the way the
 * host does, boots its modules against a MongoDB database, and drives pipelines, graphs, runs,
 * triggers, linked services, alerts, agent tools and the UI shell through the resolved services.
 * ComposeAsync is the shared entry point, and it must boot the module before any service is used.
 * A settable clock lets the scheduler test move time by hand. The tests that check the frame
 * dispatcher run on a dedicated host thread. On that thread, work the pool finishes only reaches
 * the UI once the test drains the frame.
 */
using System.Net;
using System.Net.Sockets;
using Ixrito;
using Ixrito.Application;
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.DataFactory;
using Ixrito.DataFactory.Agents;
using Ixrito.DataFactory.Application;
using Ixrito.DataFactory.Application.Alerts;
using Ixrito.DataFactory.Application.Builder;
using Ixrito.DataFactory.Application.LinkedServices;
using Ixrito.DataFactory.Application.Monitoring;
using Ixrito.DataFactory.Application.Pipelines;
using Ixrito.DataFactory.Application.Triggers;
using Ixrito.DataFactory.Storage;
using Ixrito.DataFactory.Triggers;
using Ixrito.Hosting;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Driver;
using SkiaSharp;

namespace BriraBex.Tests.DataFactory;

public sealed class DataFactoryTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>
    /// A TimeProvider whose current time is whatever the test last assigned to Now, so the
    /// scheduler sees exactly the instants the test chooses.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test evaluates this field
    /// once and keeps to its own database name.
    /// </summary>
    private readonly string _database = MongoFixture.NewDatabase("datafactory");

    /// <summary>The module as DrayageModules.DataFactory composes it, with the trigger scheduler joined, booted
    /// against the MongoDB stand-in.</summary>
    private Task<ServiceProvider> ComposeAsync(TimeProvider? clock = null, Action<IServiceCollection>? host = null) =>
        ComposeAsync(mongo.ConnectionString, _database, clock, host);

    /// <summary>
    /// Registration order matters. The optional clock and the host callback go in before the
    /// module's own registrations. The app options get their own fresh temp directory per provider.
    /// Boot runs over every registered IModuleBoot before the provider is returned. The caller owns
    /// the provider and disposes it.
    /// </summary>
    internal static async Task<ServiceProvider> ComposeAsync(string connectionString, string database, TimeProvider? clock = null,
        Action<IServiceCollection>? host = null)
    {
        var services = new ServiceCollection();
        if (clock is not null) services.AddSingleton(clock);
        host?.Invoke(services);
        DataFactoryModuleRegistration.AddDataFactoryModule(services);
        DataFactoryServiceRegistration.AddDataFactoryServices(services);
        services.AddSingleton(new DataFactoryAppOptions(Directory.CreateTempSubdirectory("datafactory").FullName));
        DataFactoryStorageRegistration.AddDataFactoryStorage(services, connectionString, database);
        DataFactoryAgentToolRegistration.AddDataFactoryAgentTools(services);
        services.AddDataFactoryScheduler();
        var sp = services.BuildServiceProvider();
        await ModuleBoot.RunAsync(sp.GetServices<IModuleBoot>().ToList(), null);
        return sp;
    }

    /// <summary>
    /// Creates a pipeline and asserts that no error came back, so later steps can rely on it
    /// existing under the returned name.
    /// </summary>
    private static async Task<string> CreatePipelineAsync(IServiceProvider sp, string name = "orders-load")
    {
        Assert.Null((await sp.GetRequiredService<PipelineService>().CreateAsync(name, "Loads the day's orders")).Error);
        return name;
    }

    /// <summary>
    /// A one-node graph with a single copy activity, no edges and a Manual trigger. Tests extend it
    /// with record `with` expressions.
    /// </summary>
    private static PipelineGraph OneCopy(string pipeline) => new(pipeline,
        [new ActivityNode("copy", "Copy orders", "Copy", ActivityOwner.Draft, "CopyActivity", 12, "sales.orders", "lake.orders")], [], "Manual");

    [Fact]
    public async Task A_pipeline_is_created_and_a_bad_or_taken_name_is_refused()
    {
        using var sp = await ComposeAsync();
        var pipelines = sp.GetRequiredService<PipelineService>();

        var created = await pipelines.CreateAsync("orders-load", "Loads the day's orders");
        // A newly created pipeline starts in the Paused state.
        Assert.Equal(("orders-load", PipelineState.Paused), (created.Created?.Id, created.Created?.State));
        Assert.StartsWith("Use lowercase letters", (await pipelines.CreateAsync("Orders Load")).Error);
        Assert.Equal("A pipeline named orders-load already exists.", (await pipelines.CreateAsync("orders-load")).Error);

        Assert.Equal("orders-load", Assert.Single((await pipelines.ListAsync()).Rows).Id);
        // The only pipeline is paused, so filtering for Enabled reports the no-matches empty state
        // rather than an empty store.
        Assert.Equal(PipelineEmptyState.NoMatches, (await pipelines.ListAsync(new(PipelineStateFilter.Enabled))).Empty);
    }

    [Fact]
    public async Task A_saved_graph_reads_back_and_waits_for_publish()
    {
        using var sp = await ComposeAsync();
        var id = await CreatePipelineAsync(sp);
        var pipelines = sp.GetRequiredService<PipelineService>();
        // Publishing first clears the dirty count. The graph save below is then the only thing
        // that can make the pipeline dirty again.
        Assert.Equal(1, await pipelines.PublishAllAsync());

        var graphs = sp.GetRequiredService<PipelineGraphService>();
        // Builds two copies of the copy node, the second renamed "check", joined by one edge from
        // copy to check.
        await graphs.SaveAsync(OneCopy(id) with { Nodes = [.. OneCopy(id).Nodes, OneCopy(id).Nodes[0] with { Id = "check", Title = "Check rows" }],
            Edges = [new ActivityEdge("copy", "check")] });

        var read = await graphs.GraphAsync(id);
        Assert.Equal(["copy", "check"], read.Nodes.Select(n => n.Id));
        Assert.Equal(("copy", "check"), (read.Edges[0].FromId, read.Edges[0].ToId));
        Assert.Equal(["Copy orders", "Check rows"], (await pipelines.DetailAsync(id))!.Activities);
        // Saving the graph after publish leaves exactly one pipeline waiting to be published.
        Assert.Equal(1, await pipelines.DirtyCountAsync());
    }

    [Fact]
    public async Task A_started_run_is_announced_and_completes_failed_without_an_activity_runtime()
    {
        using var sp = await ComposeAsync();
        var id = await CreatePipelineAsync(sp);
        await sp.GetRequiredService<PipelineGraphService>().SaveAsync(OneCopy(id));
        var launcher = sp.GetRequiredService<RunLauncher>();
        var seen = new List<string>();
        // Handlers are attached before StartAsync, so both the start and completion events are
        // recorded in the order they fire.
        launcher.RunStarted += run => seen.Add($"started {run.State}");
        launcher.RunCompleted += (_, done) => seen.Add($"completed {done.State}");

        var started = await launcher.StartAsync(id, "Manual");
        var completion = await started.Completion;

        // With no activity runtime registered, a run is announced as Running and then completes as
        // Failed.
        Assert.Equal(["started Running", "completed Failed"], seen);
        Assert.True(completion.RuntimeUnavailable);
        var run = Assert.Single(await sp.GetRequiredService<MonitoringService>().RunsForAsync(id));
        Assert.Equal((RunState.Failed, "Manual", 1), (run.State, run.StartedBy, run.ActivitiesTotal));
        Assert.Contains(NoActivityRuntime.Reason, run.Error);
        // Starting an unknown pipeline throws instead of recording a failed run.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => launcher.StartAsync("no-such-pipeline", "Manual"));
    }

    [Fact]
    public async Task A_trigger_is_saved_enabled_and_disabled_and_an_unreadable_one_is_refused()
    {
        using var sp = await ComposeAsync();
        var triggers = sp.GetRequiredService<TriggerService>();

        var saved = await triggers.SaveAsync(new TriggerSummary("nightly", TriggerKind.Schedule, "Daily 02:15 UTC", true, ["orders-load"], null));
        // The "Daily 02:15 UTC" recurrence yields a next fire at 02:15 time of day.
        Assert.Equal(new TimeSpan(2, 15, 0), saved.NextFire?.TimeOfDay);
        Assert.Equal(3, (await triggers.DetailAsync("nightly"))!.NextFires.Count);

        await triggers.SetEnabledAsync("nightly", false);
        var stopped = Assert.Single(await triggers.ListAsync());
        // A disabled trigger reports no next fire.
        Assert.Equal((false, (DateTimeOffset?)null), (stopped.Enabled, stopped.NextFire));

        // An hour of 25 cannot be parsed, so the save throws. The following assertion shows
        // nothing was stored.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            triggers.SaveAsync(new TriggerSummary("broken", TriggerKind.Schedule, "Daily 25:00 UTC", true, ["orders-load"], null)));
        Assert.Single(await triggers.ListAsync());
    }

    [Fact]
    public async Task A_trigger_renamed_in_its_editor_is_stored_under_the_new_name_only()
    {
        using var sp = await ComposeAsync();
        var triggers = sp.GetRequiredService<TriggerService>();
        var nightly = await triggers.SaveAsync(new TriggerSummary("nightly", TriggerKind.Schedule, "Daily 02:15 UTC", true, ["orders-load"], null));
        var editor = new TriggerEditorDialog(triggers, new PendingWork(), nightly);
        // The test relies on the editor's first text box being the trigger's name field.
        editor.Content!.Children.OfType<TextBox>().First().Text = "nightly-orders";

        await editor.SubmitAsync();

        // After the rename only one trigger remains, so the old id was replaced rather than
        // copied.
        var stored = Assert.Single(await triggers.ListAsync());
        Assert.Equal(("nightly-orders", "orders-load"), (stored.Id, Assert.Single(stored.Pipelines)));
    }

    [Fact]
    public async Task The_scheduler_fires_a_due_trigger_once_a_slot_and_skips_late_and_disabled_ones()
    {
        // The clock starts at 10:05 UTC. "morning" (10:00) has a slot that is due. "missed"
        // (09:00) is an hour late. "paused" is disabled. Only "morning" is expected to fire.
        var clock = new Clock(new DateTimeOffset(2030, 1, 2, 10, 5, 0, TimeSpan.Zero));
        using var sp = await ComposeAsync(clock);
        var id = await CreatePipelineAsync(sp);
        var triggers = sp.GetRequiredService<TriggerService>();
        await triggers.SaveAsync(new TriggerSummary("morning", TriggerKind.Schedule, "Daily 10:00 UTC", true, [id], null));
        await triggers.SaveAsync(new TriggerSummary("missed", TriggerKind.Schedule, "Daily 09:00 UTC", true, [id], null));
        await triggers.SaveAsync(new TriggerSummary("paused", TriggerKind.Schedule, "Every 5 minutes", false, [id], null));
        var scheduler = sp.GetRequiredService<TriggerScheduler>();

        var fire = Assert.Single(await scheduler.TickAsync());
        // The slot is the scheduled 10:00 instant, not the 10:05 tick time.
        Assert.Equal(("morning", new DateTimeOffset(2030, 1, 2, 10, 0, 0, TimeSpan.Zero)), (fire.TriggerId, fire.Slot));
        var run = Assert.Single(fire.Runs);
        Assert.Equal("morning", run.Run.StartedBy);
        await run.Completion;
        // A second tick in the same slot fires nothing, so each slot fires at most once.
        Assert.Empty(await scheduler.TickAsync());

        // One day later the 10:00 slot is due again and fires once more. "missed" is still an hour
        // late and stays quiet.
        clock.Now = clock.Now.AddDays(1);
        var next = Assert.Single(await scheduler.TickAsync());
        Assert.Equal(("morning", new DateTimeOffset(2030, 1, 3, 10, 0, 0, TimeSpan.Zero)), (next.TriggerId, next.Slot));
        await next.Runs[0].Completion;
        // One run per fired slot gives two runs for the pipeline.
        Assert.Equal(2, (await sp.GetRequiredService<MonitoringService>().RunsForAsync(id)).Count);
    }

    [Fact]
    public async Task A_linked_service_test_reports_a_listening_port_healthy_and_a_closed_one_unreachable()
    {
        // Binding port 0 lets the OS pick a free port. This listener stays open for the healthy
        // case.
        using var listening = new TcpListener(IPAddress.Loopback, 0);
        listening.Start();
        // Started and stopped at once, so its port number is known but nothing listens on it.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        using var sp = await ComposeAsync();
        // Documents are inserted straight into the collection. The two endpoints use different
        // formats, "host:port" and a "Server=tcp:host,port" connection string, and both must
        // resolve to the right port.
        await new MongoClient(mongo.ConnectionString).GetDatabase(_database).GetCollection<LinkedServiceDocument>(Collections.LinkedServices)
            .InsertManyAsync([
                new LinkedServiceDocument { Id = "warehouse", Kind = "postgres", Endpoint = $"127.0.0.1:{((IPEndPoint)listening.LocalEndpoint).Port}" },
                new LinkedServiceDocument { Id = "archive", Kind = "sqlserver", Endpoint = $"Server=tcp:127.0.0.1,{closedPort};Database=archive" },
            ]);
        var services = sp.GetRequiredService<LinkedServiceService>();

        var results = await services.TestAllAsync();

        // Results are sorted by id so the assertion does not depend on the order the tests ran in.
        Assert.Equal([("archive", ServiceHealth.Unreachable), ("warehouse", ServiceHealth.Healthy)], results.OrderBy(r => r.Id));
        var archive = (await services.DetailAsync("archive"))!;
        Assert.Contains("refused the connection", archive.UnreachableReason);
        Assert.NotNull(archive.LastTested);
        Assert.Equal(ServiceHealth.Healthy, (await services.DetailAsync("warehouse"))!.Health);
    }

    [Fact]
    public async Task An_alert_raised_twice_fires_once_until_acknowledged()
    {
        using var sp = await ComposeAsync();
        var alerts = sp.GetRequiredService<AlertService>();
        var stale = new Alert("orders-stale", AlertSeverity.Critical, "Orders feed stale", "No write in 3 h", "orders-load",
            DateTimeOffset.UtcNow, false, false);

        // The first raise reports a new firing alert. Raising the same id again returns false and
        // does not add a second firing alert.
        Assert.True(await alerts.RaiseAsync(stale));
        Assert.False(await alerts.RaiseAsync(stale));
        Assert.Equal(1, await alerts.FiringCountAsync());

        await alerts.SetAcknowledgedAsync("orders-stale", true);
        // The default listing leaves out acknowledged alerts. The Acknowledged filter shows them.
        Assert.Empty(await alerts.ListAsync());
        Assert.Equal("orders-stale", Assert.Single(await alerts.ListAsync(AlertFilter.Acknowledged)).Id);
    }

    [Fact]
    public async Task The_agent_tools_list_pipelines_and_start_a_run()
    {
        using var sp = await ComposeAsync();
        var id = await CreatePipelineAsync(sp);
        var source = sp.GetServices<IAgentToolSource>().Single(s => s.ModuleId == "datafactory");
        var completed = new TaskCompletionSource();
        // Completion is signalled through the launcher event, because the tool call only returns
        // the start message.
        sp.GetRequiredService<RunLauncher>().RunCompleted += (_, _) => completed.TrySetResult();
        // Looks up a tool by name, wraps its implementation with AIFunctionFactory and returns the
        // invocation result as text.
        async Task<string> Call(string name, AIFunctionArguments? args = null)
        {
            var tool = source.Tools.Single(t => t.Name == name);
            return (await AIFunctionFactory.Create(tool.Implementation, tool.Name, tool.Description).InvokeAsync(args))!.ToString()!;
        }

        Assert.StartsWith("orders-load  — → —  trigger Manual  [Paused]", await Call("list_pipelines"));
        var started = await Call("trigger_pipeline", new() { ["pipelineId"] = id });
        Assert.Contains($"started for {id}: Running", started);
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Takes the second space-separated word of the start reply and expects the run listing to
        // begin with it followed by "  [".
        Assert.StartsWith(started.Split(' ')[1] + "  [", await Call("pipeline_runs", new() { ["pipelineId"] = id }));
        // An unrecognised filter value comes back as text starting "Unknown filter", not as an
        // exception.
        Assert.StartsWith("Unknown filter", await Call("list_alerts", new() { ["filter"] = "loud" }));
    }

    [Fact]
    public async Task The_module_loads_and_its_pipelines_page_lists_a_stored_pipeline()
    {
        using var sp = await ComposeAsync();
        var id = await CreatePipelineAsync(sp);
        var module = sp.GetRequiredService<DataFactoryHostedModule>();
        await module.LoadAsync();
        var scene = new UiScene();
        module.App.Mount(scene);
        module.Shell.Bounds = SKRect.Create(0, 0, 1400, 860);
        SceneDriver.Render(scene, 1400, 860, 4);

        var nav = module.Shell.Nav;
        // The index assumes the nav's item children are the last Items.Count entries of Children,
        // so it offsets the "Pipelines" item index past any other children.
        SceneDriver.Click(scene, nav.Children[nav.Children.Count - nav.Items.Count + nav.Items.FindIndex(i => i.Text == "Pipelines")]);
        // Page loading is queued as pending work. It must be idle before the grid is checked, or
        // the grid could still be empty.
        await module.App.PendingWork.WhenIdleAsync();
        SceneDriver.Render(scene, 1400, 860, 4);

        Assert.Same(module.App.Pipelines, module.Shell.CurrentPage);
        Assert.Equal(id, Assert.IsType<PipelineSummary>(Assert.Single(module.App.Pipelines.Grid.Items)).Id);
        // No queued work faulted while the page loaded.
        Assert.Null(module.App.PendingWork.LastFault);
    }

    [Fact]
    public async Task The_shell_fills_its_page_to_the_frame_in_the_layout_that_sizes_it_and_again_after_a_resize()
    {
        using var sp = await ComposeAsync();
        var module = sp.GetRequiredService<DataFactoryHostedModule>();
        await module.LoadAsync();
        // Two frame sizes run one after the other, so the second pass checks that a resize lays
        // the page out again.
        foreach (var frame in new[] { SKRect.Create(0, 0, 1400, 860), SKRect.Create(0, 0, 1000, 600) })
        {
            module.Shell.Bounds = frame;
            module.Shell.Layout();
            var page = module.Shell.CurrentPage!.Bounds;
            // The page fills the frame's width and stops StatusBarHeight above the bottom.
            Assert.Equal((frame.Right, frame.Bottom - DataFactoryShell.StatusBarHeight), (page.Right, page.Bottom));
        }
    }

    [Fact]
    public void A_run_refreshes_the_monitoring_page_only_on_the_frame() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        // The host callback registers the frame dispatcher before the module and captures the
        // instance so the test can drain it.
        using var sp = await ComposeAsync(host: services => frame = services.AddFrameDispatcher());
        var id = await CreatePipelineAsync(sp);
        var module = sp.GetRequiredService<DataFactoryHostedModule>();

        await (await sp.GetRequiredService<RunLauncher>().StartAsync(id, "Manual")).Completion;
        // The run's refreshes come back from the pool; with no frame drained they wait, and the page stays as it was.
        var idle = module.App.PendingWork.WhenIdleAsync();
        // Waits up to 2 seconds and asserts that pending work did not go idle, because its
        // continuations wait on the undrained frame.
        Assert.NotSame(idle, await Task.WhenAny(idle, Task.Delay(TimeSpan.FromSeconds(2))));
        Assert.Empty(module.App.Monitoring.Runs.Items);

        // Drains queued frame work until pending work goes idle. Only then does the run appear in
        // the monitoring grid.
        await frame!.DrainUntilAsync(idle);
        Assert.Equal(id, Assert.IsType<RunSummary>(Assert.Single(module.App.Monitoring.Runs.Items)).PipelineId);
        Assert.NotEmpty(module.App.Monitoring.LiveLines);
        return 0;
    });

    /// <summary>
    /// Counts how many times it is laid out, and how many of those happened away from the frame
    /// dispatcher's owner thread.
    /// </summary>
    private sealed class LayoutProbe(FrameDispatcher frame) : UiElement
    {
        public int LaidOut, OffFrame;
        public override void Layout() { LaidOut++; if (!frame.OnOwnerThread) OffFrame++; }
        protected override void OnDraw(SKCanvas canvas) { }
    }

    [Fact]
    public void A_page_refreshed_with_a_row_selected_lays_out_only_on_the_frame() => HostThread.RunOnDedicatedThread(async () =>
    {
        FrameDispatcher? frame = null;
        using var sp = await ComposeAsync(host: services => frame = services.AddFrameDispatcher());
        await CreatePipelineAsync(sp);
        var db = new MongoClient(mongo.ConnectionString).GetDatabase(_database);
        // Seeds one minimal document each for triggers, datasets and linked services, so every
        // list page in the loop has exactly one row to select.
        await db.GetCollection<TriggerDocument>(Collections.Triggers).InsertOneAsync(new() { Id = "nightly", Recurrence = "Daily 02:15 UTC" });
        await db.GetCollection<DatasetDocument>(Collections.Datasets).InsertOneAsync(new() { Id = "orders" });
        await db.GetCollection<LinkedServiceDocument>(Collections.LinkedServices).InsertOneAsync(new() { Id = "warehouse", Kind = "postgres" });
        var app = sp.GetRequiredService<DataFactoryHostedModule>().App;

        foreach (var (destination, page, grid) in new (string, UiElement, DataGrid)[]
        {
            ("Pipelines", app.Pipelines, app.Pipelines.Grid), ("Triggers", app.Triggers, app.Triggers.Grid),
            ("Datasets", app.Datasets, app.Datasets.Grid), ("Linked services", app.LinkedServices, app.LinkedServices.Grid)
        })
        {
            app.Shell.SelectDestination(destination);
            await frame!.DrainUntilAsync(app.PendingWork.WhenIdleAsync());
            // Selecting the only row makes the later refresh load that row's detail.
            grid.SelectedItem = Assert.Single(grid.Items);
            var probe = new LayoutProbe(frame);
            page.Children.Add(probe);
            // Back to the page: its refresh reads the selected row's detail on the pool and lays out after it.
            app.Shell.SelectDestination("Home");
            app.Shell.SelectDestination(destination);
            await frame.DrainUntilAsync(app.PendingWork.WhenIdleAsync());
            Assert.True(probe.LaidOut > 0, destination);
            // The destination is included in the tuple so a failure names the page whose layout
            // ran off the frame.
            Assert.Equal((destination, 0), (destination, probe.OffFrame));
        }
        return 0;
    });
}
