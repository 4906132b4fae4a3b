/*
 * Tests the Monitor module's screens and agent tools against faults captured directly into the
 * store. The screen test loads the hosted module, renders its shell into a scene, reads figures
 * from the visible text tree, then clicks through to the faults page. The tool test takes the
 * monitor tool source and calls the tool delegates directly.
 */
using Ixrito;
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Monitor;
using Ixrito.Monitor.Application;
using Ixrito.Monitor.Faults;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BriraBex.Tests.Monitor;

public sealed class MonitorModuleTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>
    /// Collects the text of visible elements depth first; a hidden element drops its whole subtree.
    /// </summary>
    private static IEnumerable<string> Texts(UiElement element) =>
        !element.IsVisible ? [] : (element is TextBlock t ? [t.Text] : Array.Empty<string>()).Concat(element.Children.SelectMany(Texts));

    /// <summary>
    /// Returns the text just before a label, because each figure is rendered ahead of its word. A
    /// missing label gives index −1 − 1 = −2 and throws.
    /// </summary>
    private static string FigureOf(IReadOnlyList<string> texts, string word) => texts[texts.ToList().IndexOf(word) - 1];

    [Fact]
    public async Task Overview_shows_the_counts_and_all_faults_opens_the_faults_page()
    {
        await using var host = await MonitorHost.ComposeAsync(mongo.ConnectionString);
        var store = host.GetRequiredService<IFaultStore>();
        var now = DateTimeOffset.UtcNow;
        await store.CaptureAsync(MonitorHost.Fault("DiskFull", FaultLevel.Critical, now));
        await store.CaptureAsync(MonitorHost.Fault("LaneMissing", FaultLevel.Error, now));
        await store.CaptureAsync(MonitorHost.Fault("LaneMissing", FaultLevel.Error, now));
        // There is exactly one hosted module, and it is the same instance the concrete
        // registration resolves to.
        var module = Assert.IsType<MonitorHostedModule>(Assert.Single(host.GetServices<IHostedModule>()));
        Assert.Same(module, host.GetRequiredService<MonitorHostedModule>());
        await module.LoadAsync();

        var shell = module.Shell!;
        shell.Bounds = SKRect.Create(0, 0, 1280, 800);
        var scene = new UiScene { Root = shell };
        SceneDriver.Render(scene, 1280, 800, 4);
        Assert.Same(module.Overview, shell.CurrentPage);
        Assert.Equal((1, 1, 0), (module.Overview.Counts.Open.Critical, module.Overview.Counts.Open.Error, module.Overview.Counts.Open.Warning));
        var overview = Texts(module.Overview).ToList();
        // Figures from one critical and two LaneMissing error captures: critical 1, Errors 1 (one
        // group), Warnings 0, New 2, Awaiting 2 (two groups).
        Assert.Equal(["1", "1", "0", "2", "2"], new[] { "critical", "Errors", "Warnings", "New", "Awaiting" }.Select(w => FigureOf(overview, w)));
        Assert.DoesNotContain("No application has an open fault.", overview);
        Assert.Contains($"{MonitorHost.App}  ·  2 open · 1 critical · 1 error · 0 warning", overview);

        // The click starts loading asynchronously; waiting on Pending before rendering lets the
        // faults page fill its groups.
        SceneDriver.Click(scene, module.Overview.AllFaults);
        await module.Pending!.WhenIdleAsync();
        SceneDriver.Render(scene, 1280, 800, 4);
        Assert.IsType<FaultsPage>(shell.CurrentPage);
        Assert.Equal(["DiskFull", "LaneMissing"], module.Faults.Groups.Select(g => g.Type));
    }

    [Fact]
    public async Task Agent_tools_answer_from_the_store_and_refuse_an_unknown_level()
    {
        await using var host = await MonitorHost.ComposeAsync(mongo.ConnectionString);
        var store = host.GetRequiredService<IFaultStore>();
        var now = DateTimeOffset.UtcNow;
        await store.CaptureAsync(MonitorHost.Fault("LaneMissing", FaultLevel.Error, now));
        await store.CaptureAsync(MonitorHost.Fault("SlowQuery", FaultLevel.Warning, now));
        var tools = Assert.Single(host.GetServices<IAgentToolSource>(), s => s.ModuleId == "monitor").Tools.ToDictionary(t => t.Name);
        // list_faults is invoked through DynamicInvoke with app, level and token, so its delegate
        // type need not be spelled out.
        Func<string?, string?, CancellationToken, Task<string>> list = (app, level, ct) => (Task<string>)tools["list_faults"].Implementation.DynamicInvoke(app, level, ct)!;
        var counts = (Func<CancellationToken, Task<string>>)tools["fault_counts"].Implementation;
        var resolve = tools["resolve_fault"];

        var errors = await list(null, "error", default);
        Assert.Contains("LaneMissing", errors);
        Assert.DoesNotContain("SlowQuery", errors);
        // Level text that names no level is answered with a message, not an exception, whether it
        // is a word or a number.
        Assert.StartsWith("Unknown level 'loud'", await list(null, "loud", default));
        Assert.StartsWith("Unknown level '7'", await list(null, "7", default));
        // Filtering by an app that raised no fault gives the no-match text.
        Assert.Equal("No open fault groups match.", await list("BriraBex", null, default));
        Assert.StartsWith("Open: 0 critical, 1 error, 1 warning · 2 new this week", await counts(default));

        // Listing needs no approval, while resolve_fault carries an approval question. Calling its
        // delegate directly below bypasses that question.
        Assert.Null(tools["list_faults"].ApprovalQuestion);
        Assert.NotNull(resolve.ApprovalQuestion);
        var fingerprint = (await store.GroupsAsync(new FaultQuery(MinLevel: FaultLevel.Error))).Single().Fingerprint;
        await ((Func<string, CancellationToken, Task<string>>)resolve.Implementation)(fingerprint, default);
        Assert.DoesNotContain("LaneMissing", await list(null, null, default));
    }
}
