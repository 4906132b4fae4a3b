/*
 * Builds each of the three programs' service graphs against a MongoDB fixture, inside a throwaway
 * HOME folder and process environment, and checks which hosted modules and which background
 * service each graph holds. Database and per-module connection variables are cleared, so only the
 * shared connection file, written from the fixture, can supply a connection. Boots then run twice
 * through the same provider: the first must record every seed with no mark failure, and the second
 * must skip every seed. For the two desktop programs, a chat recorded afterwards must be pushed by
 * a single sync.
 */
using BriraBex.Application;
using BriraBex.Tests.Start;
using Ixrito;
using Ixrito.Chat;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using Ixrito.Hosting;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BriraBex.Tests.Programs;

/// <summary>Each program's manifest composed as the program composes it, its profile's connection file pointing at the MongoDB stand-in.</summary>
[Collection("process environment")]
public sealed class ManifestTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>
    /// The service program is composed from the host core plus its manifest, while the other two go
    /// through the app composition with a home shell.
    /// </summary>
    public static TheoryData<string> Programs => new() { "brirabex", "brirabex-admin", "drayage-service" };

    [Theory, MemberData(nameof(Programs))]
    public void Manifest_resolves_every_module_and_boots_each_store_once(string program) => HostThread.RunOnDedicatedThread(async () =>
    {
        var home = Directory.CreateTempSubdirectory("home").FullName;
        // A fresh product name, "t" plus the first ten hex digits of a new GUID, keeps each run's
        // product-derived names apart from earlier runs.
        using var env = new EnvironmentScope().Set("HOME", home).Set("IXRITO_DATABASE", null).Set("IXRITO_REFERENCE_DATABASE", null)
            .Set("IXRITO_PRODUCT", "t" + Guid.NewGuid().ToString("N")[..10]).Set("IXRITO_ENVIRONMENT", "test");
        // Each storage module's own connection and database-name variables are unset, so none can
        // override the shared file.
        foreach (var module in DrayageStorage.StorageModules)
            env.Set(DocumentConnection.EnvVarFor(module), null).Set(DocumentDatabaseName.EnvVarFor(module), null);
        // The probe must be false before the file exists and true after it, which shows the shared
        // file alone decides it.
        Assert.False(InstallStart.MachineHasDatabase());
        Directory.CreateDirectory(Path.GetDirectoryName(DocumentConnection.SharedFile)!);
        File.WriteAllText(DocumentConnection.SharedFile, mongo.ConnectionString);
        Assert.True(InstallStart.MachineHasDatabase());

        // The data folder is HOME/.ixrito/<program>, under the temp home, so nothing outside the
        // test folder is touched.
        var options = new DrayageAppOptions([], Path.Combine(home, ".ixrito", program));
        DrayageAppManifest manifest;
        IServiceCollection services;
        if (program == "drayage-service")
        {
            manifest = ServiceApp.Manifest;
            services = new ServiceCollection();
            HostComposition.AddManifest(services, manifest, HostComposition.AddHostCore(services, options));
        }
        else
        {
            manifest = program == "brirabex" ? DrayageApps.User : DrayageApps.Admin;
            services = DrayageAppComposition.BuildServices(manifest, options, new HomeShell(HomeForms.EnsureFolder(options.DataDir)));
        }
        await using var provider = services.BuildServiceProvider();

        var modules = provider.GetServices<IHostedModule>().Select(m => m.Key).ToList();
        // With no manifest modules the expected list is empty; otherwise it is "home" followed by
        // the manifest keys in order, so modules [a, b] expect ["home", "a", "b"].
        Assert.Equal(manifest.Modules.Count == 0 ? [] : ["home", .. manifest.Modules.Select(m => m.Key)], modules);
        // The background work each program runs: the service and the user app send due messages, the admin app fires Data Factory triggers.
        var hosted = Assert.Single(provider.GetServices<IHostedService>()).GetType().Name;
        Assert.Equal(program == "brirabex-admin" ? "TriggerSchedulerService" : nameof(CommunicationsWorker), hosted);
        // Connections are resolved per module from the composed options, the same way the program
        // resolves them.
        string? ConnectionFor(string module) => DrayageStorage.ComposedConnection(module, options);
        var seeds = await HostComposition.RunBootsAsync(provider, ConnectionFor, CancellationToken.None);
        Assert.NotEmpty(seeds);
        // Each seed's ToString is the failure message, so a failing module names itself.
        Assert.All(seeds, seed => Assert.True(seed.Recorded && seed.Unmarked is null, seed.ToString()));
        // The second run uses the same provider and store, so the marks written by the first run
        // make every seed report Skipped.
        var again = await HostComposition.RunBootsAsync(provider, ConnectionFor, CancellationToken.None);
        Assert.All(again, seed => Assert.True(seed.Skipped, seed.ToString()));
        if (program != "drayage-service")
        {
            // The program's own profile reaches remote, so a chat kept here is pushed to its MongoDB store at the next sync.
            await new ChatSessionRecorder(provider.GetRequiredService<IChatStore>()).RecordAsync(null, [new(ChatRole.User, "hello")], default);
            // If SyncAsync returns null, the null-conditional yields null and the assertion
            // against 1 fails.
            Assert.Equal(1, (await provider.GetRequiredService<ChatRemoteSync>().SyncAsync(default))?.Pushed);
        }
        return 0;
    });
}
