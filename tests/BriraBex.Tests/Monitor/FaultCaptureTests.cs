/*
 * Tests fault capture from end to end. MonitorHost composes the Monitor registrations against a
 * new database on the class's shared server, adds a logger factory from MonitorTelemetry.Capture
 * with a Warning minimum level over the same fault store, and runs every module boot's schema
 * setup before returning. Tests write faults either through logging or directly through
 * IFaultStore. They read them back as fingerprint-keyed groups through the store, FaultService,
 * AlertEvaluator or the retention setting. TestClock replaces TimeProvider so alert timing can be
 * stepped by hand, and FaultRetentionTests sets a process environment variable.
 */
using BriraBex.Tests.Start;
using Ixrito;
using Ixrito.Application;
using Ixrito.Monitor;
using Ixrito.Monitor.Agents;
using Ixrito.Monitor.Application;
using Ixrito.Monitor.Storage;
using Ixrito.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BriraBex.Tests.Monitor;

/// <summary>The Monitor module composed as DrayageModules.Monitor and HostComposition.AddFaultCapture do.</summary>
internal static class MonitorHost
{
    public const string App = "BriraBex Admin";

    /// <summary>
    /// The optional callback runs before any Monitor registration. A test uses it to add its own
    /// TimeProvider, IAlertSink or SettingsStore wrapper, which the composed services then resolve.
    /// </summary>
    public static async Task<ServiceProvider> ComposeAsync(string connection, Action<IServiceCollection>? first = null)
    {
        var services = new ServiceCollection();
        first?.Invoke(services);
        MonitorModuleRegistration.AddMonitorModule(services);
        MonitorServiceRegistration.AddMonitorServices(services);
        // Each composition gets a fresh database name, so hosts built by different tests in one
        // class share the server but never each other's faults.
        MonitorStorageRegistration.AddMonitorStorage(services, connection, MongoFixture.NewDatabase("monitor"));
        MonitorAgentToolRegistration.AddMonitorAgentTools(services);
        // The factory is built from the provider, so logged faults land in the same IFaultStore
        // the tests query. A failed capture is reported through Trace instead of being thrown back
        // into the logging call.
        services.AddSingleton<ILoggerFactory>(sp => MonitorTelemetry.Capture(sp.GetRequiredService<IFaultStore>(),
            App, version: null, minimumLevel: LogLevel.Warning, time: null,
            captureFailed: e => System.Diagnostics.Trace.TraceWarning($"{App}: a fault could not be written to Monitor: {e.Message}")));
        var provider = services.BuildServiceProvider();
        // Schemas are set up before the provider is returned; tests capture and query immediately
        // and rely on this having finished.
        foreach (var boot in provider.GetServices<IModuleBoot>()) await boot.EnsureSchemaAsync();
        return provider;
    }

    /// <summary>
    /// Every call makes a new random id, so two calls with the same type and frame are separate
    /// occurrences of one group. The message is derived from the type, e.g. "LaneMissing happened".
    /// </summary>
    public static Fault Fault(string type, FaultLevel level, DateTimeOffset at, string app = App, string frame = "at Ixrito.Drayage.Lanes.Plan()") =>
        new(Guid.NewGuid().ToString("n"), new FaultOrigin(app, "Drayage"), level, type, type + " happened", frame, at);

    /// <summary>
    /// Builds the counts query from now: seven days earlier, one hour earlier, and the UTC calendar
    /// date of now. Tests pass the same now they stamp their faults with.
    /// </summary>
    public static FaultCountsQuery CountsNow(DateTimeOffset now) =>
        new(now.AddDays(-7), now.AddHours(-1), DateOnly.FromDateTime(now.UtcDateTime));
}

/// <summary>
/// Time moves only when a test assigns Now, so a quiet span can be crossed to the exact minute.
/// </summary>
internal sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

public sealed class FaultCaptureTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>
    /// Throwing gives the logged error a real exception type and stack trace from one frame; the
    /// order in the message later tells the two occurrences apart.
    /// </summary>
    private static void PlanLane(int order) => throw new InvalidOperationException($"order {order} has no lane");

    [Fact]
    public async Task A_logged_error_twice_is_one_fault_group_with_two_occurrences()
    {
        await using var host = await MonitorHost.ComposeAsync(mongo.ConnectionString);
        var logging = host.GetRequiredService<ILoggerFactory>();
        var logger = logging.CreateLogger("Ixrito.Drayage.Dispatch");
        for (var order = 1; order <= 2; order++)
        {
            try { PlanLane(order); }
            catch (InvalidOperationException e) { logger.LogError(e, "dispatch of {Order} failed", order); }
        }
        logger.LogInformation("routine traffic is no fault");
        // Disposing the factory pushes the buffered log records to the store; without it the
        // polling loop below would only time out.
        logging.Dispose(); // flushes the batch to the exporter

        var store = host.GetRequiredService<IFaultStore>();
        IReadOnlyList<FaultGroup> groups = [];
        // Capture finishes asynchronously, so poll up to 100 times at 100 ms (about ten seconds)
        // until there is a single group with count 2; Assert.Single then reports whatever was last
        // read.
        for (var i = 0; i < 100 && groups is not [{ Count: 2 }]; i++)
        {
            await Task.Delay(100);
            groups = await store.GroupsAsync(new FaultQuery());
        }
        var group = Assert.Single(groups);
        // The Information line added nothing, and the group's type is the exception's full type
        // name rather than the log text.
        Assert.Equal((2, "System.InvalidOperationException", FaultLevel.Error), (group.Count, group.Type, group.Level));
        Assert.Equal((MonitorHost.App, "Drayage"), (group.Origin.App, group.Origin.Module));
        var occurrences = await host.GetRequiredService<FaultService>().OccurrencesAsync(group.Fingerprint);
        Assert.Equal(["order 1 has no lane", "order 2 has no lane"], occurrences.Select(o => o.Message).Order());
        // The {Order} placeholder's argument is kept on each occurrence as a context entry, here
        // the text "2".
        Assert.Equal("2", occurrences.First(o => o.Message.Contains('2')).Context["Order"]);
    }

    [Fact]
    public async Task Acknowledge_and_resolve_change_the_counts_and_a_new_occurrence_reopens()
    {
        await using var host = await MonitorHost.ComposeAsync(mongo.ConnectionString);
        var store = host.GetRequiredService<IFaultStore>();
        var service = host.GetRequiredService<FaultService>();
        var now = DateTimeOffset.UtcNow;
        var first = MonitorHost.Fault("LaneMissing", FaultLevel.Error, now.AddMinutes(-5));
        await store.CaptureAsync(first);
        // The expected counts below treat this second capture of the same id as one occurrence, so
        // the LaneMissing group ends with 2, not 3.
        await store.CaptureAsync(first); // a retried capture of the same occurrence counts once
        await store.CaptureAsync(MonitorHost.Fault("LaneMissing", FaultLevel.Error, now.AddMinutes(-4)));
        await store.CaptureAsync(MonitorHost.Fault("SlowQuery", FaultLevel.Warning, now.AddMinutes(-3), app: "BriraBex"));

        var counts = await store.CountsAsync(MonitorHost.CountsNow(now));
        // Expected figures: no Critical, one open Error group (LaneMissing), one open Warning
        // group (SlowQuery), and both groups awaiting acknowledgement.
        Assert.Equal((0, 1, 1, 2), (counts.Open.Critical, counts.Open.Error, counts.Open.Warning, counts.AwaitingAcknowledgement));
        Assert.Equal(["BriraBex", MonitorHost.App], (await store.AppsAsync()).ToList());
        // MinLevel Error leaves out the Warning group, so Single finds LaneMissing.
        var lane = (await service.ListAsync(new FaultQuery(MinLevel: FaultLevel.Error))).Single();
        Assert.Equal(2, lane.Count);

        // Acknowledging takes the group off the awaiting count (2 to 1) without closing it.
        await service.AcknowledgeAsync(lane.Fingerprint);
        Assert.Equal(1, (await store.CountsAsync(MonitorHost.CountsNow(now))).AwaitingAcknowledgement);
        // Resolving closes it: open errors drop to 0 and the open total to 1 (SlowQuery alone).
        // Default queries then hide the group, and IncludeResolved shows it with Resolved set.
        await service.ResolveAsync(lane.Fingerprint);
        counts = await store.CountsAsync(MonitorHost.CountsNow(now));
        Assert.Equal((0, 1), (counts.Open.Error, counts.Open.Total));
        Assert.DoesNotContain(await service.ListAsync(new FaultQuery()), g => g.Fingerprint == lane.Fingerprint);
        Assert.True((await service.ListAsync(new FaultQuery(IncludeResolved: true))).Single(g => g.Fingerprint == lane.Fingerprint).Resolved);

        // A new occurrence with the resolved group's fingerprint reopens it and adds to its count,
        // 2 + 1 = 3.
        await store.CaptureAsync(MonitorHost.Fault("LaneMissing", FaultLevel.Error, now));
        var reopened = (await service.ListAsync(new FaultQuery())).Single(g => g.Fingerprint == lane.Fingerprint);
        Assert.Equal((false, 3), (reopened.Resolved, reopened.Count));
        Assert.Equal(1, (await store.CountsAsync(MonitorHost.CountsNow(now))).Open.Error);
        // A blank fingerprint is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ResolveAsync(" "));
    }

    [Fact]
    public void Fingerprint_ignores_line_numbers_and_message_but_not_type_or_frames()
    {
        // Both traces name the same methods and differ only in file paths and line numbers.
        const string a = "   at Ixrito.Drayage.Lanes.Plan() in /src/Lanes.cs:line 42\n   at Ixrito.Drayage.Run() in /src/Run.cs:line 7";
        const string moved = "   at Ixrito.Drayage.Lanes.Plan() in /build/Lanes.cs:line 45\n   at Ixrito.Drayage.Run() in /build/Run.cs:line 9";
        Assert.Equal(FaultFingerprint.Of("System.InvalidOperationException", a), FaultFingerprint.Of("System.InvalidOperationException", moved));
        // A fingerprint is 16 lowercase hexadecimal characters.
        Assert.Matches("^[0-9a-f]{16}$", FaultFingerprint.Of("System.InvalidOperationException", a));
        Assert.NotEqual(FaultFingerprint.Of("System.InvalidOperationException", a), FaultFingerprint.Of("System.ArgumentException", a));
        Assert.NotEqual(FaultFingerprint.Of("X", a), FaultFingerprint.Of("X", a.Replace("Plan", "Quote")));
        var now = DateTimeOffset.UtcNow;
        // Level and message differ between these two faults, yet their fingerprints match.
        Assert.Equal(MonitorHost.Fault("X", FaultLevel.Error, now, frame: a).Fingerprint, (MonitorHost.Fault("X", FaultLevel.Warning, now, frame: moved) with { Message = "other" }).Fingerprint);
    }

    /// <summary>
    /// Records the type of each raised group; the lock keeps Add consistent if raises arrive from
    /// more than one thread.
    /// </summary>
    private sealed class Sink : IAlertSink
    {
        public readonly List<string> Raised = [];
        public Task RaiseAsync(FaultGroup group, CancellationToken ct = default) { lock (Raised) Raised.Add(group.Type); return Task.CompletedTask; }
    }

    [Fact]
    public async Task Alert_evaluator_raises_a_group_once_until_its_quiet_span_has_passed()
    {
        var clock = new TestClock(new DateTimeOffset(2025, 3, 4, 9, 0, 0, TimeSpan.Zero));
        var sink = new Sink();
        await using var host = await MonitorHost.ComposeAsync(mongo.ConnectionString, s => s.AddSingleton<TimeProvider>(clock).AddSingleton<IAlertSink>(sink));
        var store = host.GetRequiredService<IFaultStore>();
        // Error threshold of 2 within one hour. LaneMissing (2 errors) meets it, QuoteMissing (1
        // error) does not, and SlowQuery's 3 warnings are below the threshold's level.
        await host.GetRequiredService<IAlertThresholdStore>().SaveAsync(new AlertThreshold(FaultLevel.Error, 2, TimeSpan.FromHours(1)));
        for (var i = 0; i < 2; i++) await store.CaptureAsync(MonitorHost.Fault("LaneMissing", FaultLevel.Error, clock.Now));
        await store.CaptureAsync(MonitorHost.Fault("QuoteMissing", FaultLevel.Error, clock.Now));
        for (var i = 0; i < 3; i++) await store.CaptureAsync(MonitorHost.Fault("SlowQuery", FaultLevel.Warning, clock.Now));
        var evaluator = host.GetRequiredService<AlertEvaluator>();

        Assert.Equal(["LaneMissing"], (await evaluator.EvaluateAsync()).Select(g => g.Type));
        // A second pass at the same instant raises nothing, since LaneMissing was raised inside
        // its quiet span.
        Assert.Empty(await evaluator.EvaluateAsync());
        clock.Now = clock.Now.AddMinutes(59);
        // 59 minutes after the raise is still inside the hour.
        Assert.Empty(await evaluator.EvaluateAsync());
        clock.Now = clock.Now.AddMinutes(1);
        // At 60 minutes the span has passed and the same group is raised again; the sink has seen
        // both raises.
        Assert.Equal(["LaneMissing"], (await evaluator.EvaluateAsync()).Select(g => g.Type));
        Assert.Equal(["LaneMissing", "LaneMissing"], sink.Raised);
    }
}

/// <summary>
/// Sets a process-wide environment variable, so the test runs in the collection that shares the
/// process environment.
/// </summary>
[Collection("process environment")]
public sealed class FaultRetentionTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    [Fact]
    public async Task Retention_comes_from_the_variable_refuses_zero_and_a_shorter_one_drops_older_occurrences()
    {
        // The retention variable applies only inside this scope and is restored when env is
        // disposed.
        using var env = new EnvironmentScope().Set("IXRITO_MONITOR_FAULT_TTL_DAYS", "10");
        var settings = new List<SettingsStore>();
        // Every SettingsStore the container creates is kept in a list, so the test can drive the
        // store that the module's Settings page reads.
        await using var host = await MonitorHost.ComposeAsync(mongo.ConnectionString, s => s.AddSingleton(sp =>
        {
            var store = new SettingsStore(SettingsCatalog.From(sp.GetServices<ISettingsContributor>()).Schema);
            settings.Add(store);
            return store;
        }));
        var retention = host.GetRequiredService<IFaultRetention>();
        Assert.Equal(TimeSpan.FromDays(10), await retention.GetAsync());
        // A zero retention is refused.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => retention.SetAsync(TimeSpan.Zero));

        var faults = host.GetRequiredService<IFaultStore>();
        var now = DateTimeOffset.UtcNow;
        // This occurrence is three days old, older than the one day set below; the fresh one
        // captured next has the same fingerprint.
        var old = MonitorHost.Fault("LaneMissing", FaultLevel.Error, now.AddDays(-3));
        await faults.CaptureAsync(old);
        await faults.CaptureAsync(MonitorHost.Fault("LaneMissing", FaultLevel.Error, now));

        // The Settings page's value: the module shows what is stored, ignores 0, saves 1 day.
        var module = host.GetRequiredService<MonitorHostedModule>();
        // Loading the module creates the settings store; Assert.Single then checks that exactly
        // one was made.
        await module.LoadAsync();
        var page = Assert.Single(settings);
        Assert.Equal(10, page.GetInt(MonitorSettingsContributor.OccurrencesKeptDays, null));
        // The module ignores 0: once its pending work is idle, retention is still ten days.
        page.Set(MonitorSettingsContributor.OccurrencesKeptDays, 0);
        await module.Pending!.WhenIdleAsync();
        Assert.Equal(TimeSpan.FromDays(10), await retention.GetAsync());
        // Setting one day is saved. The three-day-old occurrence is dropped while the group keeps
        // its count of 2.
        page.Set(MonitorSettingsContributor.OccurrencesKeptDays, 1);
        await module.Pending!.WhenIdleAsync();
        Assert.Equal(TimeSpan.FromDays(1), await retention.GetAsync());

        var left = await faults.OccurrencesAsync(old.Fingerprint);
        // Compared at millisecond resolution, so sub-millisecond parts of now do not affect the
        // match.
        Assert.Equal(now.ToUnixTimeMilliseconds(), Assert.Single(left).At.ToUnixTimeMilliseconds());
        Assert.Equal(2, (await faults.GroupsAsync(new FaultQuery())).Single().Count);
    }
}
