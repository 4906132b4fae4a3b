using BriraBex.Application;
using Microsoft.Extensions.DependencyInjection;

namespace BriraBex;

/// <summary>
/// Assembles the host: its services, its scene, and its window options.
/// </summary>
public static class DrayageAppComposition
{
    public const string Title = "BriraBex";

    /// <summary>
    /// The user host's modules, registered, before anything seeds.
    ///
    /// The manifest defaults to the user host's so the overloads that predate
    /// the two-host split still register what the user host uses.
    /// </summary>
    public static IServiceCollection BuildServices(DrayageAppOptions options, HomeShell home,
        IHostSettingsStore? hostSettings = null) =>
        BuildServices(DrayageApps.User, options, home, hostSettings);

    /// <summary>
    /// The host's services for the given manifest: the shared core, then
    /// exactly that manifest's own entries.
    /// </summary>
    public static IServiceCollection BuildServices(DrayageAppManifest manifest, DrayageAppOptions options, HomeShell home, IHostSettingsStore? hostSettings = null,
    // An already-held sign-in: relayed data modules run on it.
    Ixrito.Identity.MsalSignInSession? signedIn = null)
    {
        // The manifest decides which modules register; every overload funnels here, so a null
        // manifest would otherwise fail later inside AddManifest.
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(home);

        // A fresh collection per call: two hosts built in one process never share singletons.
        var services = new ServiceCollection();
        Ixrito.Hosting.FrameDispatcherRegistration.AddFrameDispatcher(services);

        // An already signed-in session is installed here, before any consumer of it.
        if (signedIn is not null)
        {
            // Registered before the host core and the manifest, so any module registration that
            // looks for a signed-in session finds this one rather than adding its own.
            InstallSignIn.Register(services, signedIn);
        }

        // The core comes before the manifest because AddManifest takes the context this call
        // returns; hostSettings may be null here and the core decides what stands in for it.
        var context = HostComposition.AddHostCore(services, options, hostSettings, null);

        // What the host's own surfaces declare as configurable.
        services.AddSingleton<Ixrito.Settings.ISettingsContributor, HostSettingsContributor>();
        // The one settings store the Settings page edits and the modules' settings bindings read.
        services.AddSingleton(sp => new Ixrito.Settings.SettingsStore(
            Ixrito.Settings.SettingsCatalog.From(sp.GetServices<Ixrito.Settings.ISettingsContributor>()).Schema));

        // The operations each module's toolbar can reach.
        services.AddSingleton<DrayageHostServices>();

        // The home forms module over the given shell.
        services.AddSingleton<Ixrito.IHostedModule>(new HomeHostedModule(home));

        // Modules register in manifest order, and that order is the order GetServices returns
        // them, so the first manifest module becomes the landing module.
        HostComposition.AddManifest(services, manifest, context);
        // Fault capture is added last, after every module the manifest brings has been registered.
        HostComposition.AddFaultCapture(services, manifest);

        return services;
    }

    /// <summary>
    /// The native window's options, for <see cref="DrayageApp"/>.
    /// </summary>
    public static Ixrito.Hosting.IxritoHostOptions HostOptions(DrayageApp app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // The app is captured once here, so resizes always reach this app, never a replacement.
        return HostOptions(app.Manifest, () => app);
    }

    /// <summary>
    /// Window options that reach the current app's <see cref="DrayageApp.Resize"/>
    /// through a call, so a window that outlives the app it was opened for
    /// reaches the replacement one.
    /// </summary>
    public static Ixrito.Hosting.IxritoHostOptions HostOptions(DrayageAppManifest manifest, Func<DrayageApp?> app)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(app);
        return new Ixrito.Hosting.IxritoHostOptions
        {
            Title = manifest.Title,
            Width = 1280,
            Height = 820,
            Resized = (width, height) => app()?.Resize(width, height),
        };
    }

    /// <summary>
    /// Window options that reach the startup's current app, and size through
    /// the startup's own Resize with the size the host reports.
    /// </summary>
    public static Ixrito.Hosting.IxritoHostOptions HostOptions(DrayageAppManifest manifest, Func<DrayageStartup?> startup)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(startup);
        // Title and initial size come from the app overload; only the resize target is replaced
        // below.
        var options = HostOptions(manifest, () => startup()?.App);
        // Overwrites the app-bound Resized, so sizing goes through the startup even while its App
        // is still null.
        options.Resized = (width, height) => startup()?.Resize(width, height);
        return options;
    }

    /// <summary>
    /// The module the first form is selected in: the first module's key.
    /// </summary>
    private static string LandingKey(IReadOnlyList<Ixrito.IHostedModule> modules) => modules[0].Key;

    /// <summary>
    /// The Settings surface over every contributor, its store seeded with what
    /// the host settings store already holds.
    /// </summary>
    public static Ixrito.Settings.Ui.SettingsSurface BuildSettingsSurface(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // The catalog covers every registered contributor, including the host's own
        // HostSettingsContributor.
        var catalog = Ixrito.Settings.SettingsCatalog.From(services.GetServices<Ixrito.Settings.ISettingsContributor>());
        var store = services.GetService<Ixrito.Settings.SettingsStore>() ?? new Ixrito.Settings.SettingsStore(catalog.Schema);
        var hostSettings = services.GetService<IHostSettingsStore>();
        if (hostSettings is not null)
        {
            // Only HostSettingKeys.All is seeded; contributor keys outside that list keep their
            // schema defaults and are never saved back.
            foreach (var key in HostSettingKeys.All)
            {
                var stored = hostSettings.Get(key);
                // A key the host store does not hold stays at its default instead of being set to
                // null.
                if (stored is not null)
                {
                    store.Set(key, stored);
                }
            }
        }
        // Save writes each host setting key back to the host settings store.
        return new Ixrito.Settings.Ui.SettingsSurface(catalog, store)
        {
            Save = () =>
            {
                // Without a host settings store Save does nothing, so edits live only in this
                // surface's store.
                if (hostSettings is null)
                {
                    return;
                }
                foreach (var key in HostSettingKeys.All)
                {
                    var value = store.GetString(key, null);
                    // Write only what changed: writing an unchanged value would itself raise the
                    // store's Changed notice and redraw this surface while it is still saving.
                    if (!string.Equals(hostSettings.Get(key) ?? "", value?.Trim() ?? "", StringComparison.Ordinal))
                    {
                        try
                        {
                            // The untrimmed value is passed; the host store decides how to
                            // normalise or reject it.
                            hostSettings.Set(key, value);
                        }
                        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
                        {
                            // `store` already holds the rejected value; reloading it restores the last accepted one
                            store.Set(key, hostSettings.Get(key)!);
                        }
                    }
                }
            },
        };
    }

    /// <summary>
    /// Builds the user host's application without a window of its own.
    /// </summary>
    public static Task<DrayageApp> BuildAsync(DrayageAppOptions options) =>
        BuildAsync(DrayageApps.User, options);

    /// <summary>
    /// Builds the application: creates the data folder, composes the host,
    /// builds the scene, and starts seeding and loading the modules.
    /// </summary>
    /// <param name="into">
    /// A scene the caller already owns, built into rather than a new one; omitted, a new scene is created.
    /// </param>
    public static Task<DrayageApp> BuildAsync(DrayageAppManifest manifest, DrayageAppOptions options, Ixrito.UiScene? into = null, Ixrito.Identity.MsalSignInSession? signedIn = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(options);

        // Created before EnsureFolder and the services, which both read from the data folder.
        Directory.CreateDirectory(options.DataDir);
        var folder = HomeForms.EnsureFolder(options.DataDir);
        var home = new HomeShell(folder);

        // The watcher reports each touched form to the home shell.
        var watcher = new HomeFormsWatcher(folder, home.Touched);

        // hostSettings is passed as null, so the host core supplies its own settings store and
        // BuildSettingsSurface picks that one up from the provider.
        var provider = BuildServices(manifest, options, home, hostSettings: null, signedIn).BuildServiceProvider();
        var modules = provider.GetServices<Ixrito.IHostedModule>().ToList();
        if (modules.Count == 0)
        {
            // A host with no modules is an empty window. Fail at the composition instead of at a blank screen.
            throw new InvalidOperationException(
                $"no {nameof(Ixrito.IHostedModule)} resolved — a host with no modules is an empty window. "
              + "Every module registers one; if this is empty, BuildServices registered nothing.");
        }
        // LandingKey indexes modules[0]; the empty check above is what keeps that from throwing.
        var host = new DrayageHostShell(modules, LandingKey(modules), BuildSettingsSurface(provider), manifest.Title);
        // A module's own Settings row opens the host's settings too, a surface of its own over the same store.
        foreach (var module in modules)
        {
            Action<Ixrito.UiElement>? mount = module switch
            {
                Ixrito.Drayage.DrayageHostedModule drayage => drayage.App.MountSettings,
                Ixrito.Administration.AdministrationHostedModule administration => administration.App.MountSettings,
                Ixrito.Monitor.MonitorHostedModule monitor => monitor.MountSettings,
                _ => null,
            };
            mount?.Invoke(BuildSettingsSurface(provider));
        }

        var dispatcher = provider.GetRequiredService<Ixrito.FrameDispatcher>();
        // A caller-supplied scene is reused and its root, background, dispatcher and handlers
        // overwritten.
        var scene = into ?? new Ixrito.UiScene();
        scene.Root = host;
        scene.Background = Ixrito.Theme.Current.Color.AppBackground;
        scene.Dispatcher = dispatcher;
        // A faulted dispatch is reported through the home shell.
        scene.OnDispatchError = home.ReportDispatchError;

        // A key press goes to the current content's accelerators when that
        // content is the data-factory module.
        scene.AcceleratorHandler = key => host.Current is Ixrito.DataFactory.DataFactoryHostedModule d && d.App.Accelerators(key);

        // The host's operations are classified per module, from the tools each
        // module's toolbar offers: bound here, after the host exists.
        provider.GetRequiredService<DrayageHostServices>().Attach(host.Footer, scene);

        var app = new DrayageApp(scene, host, host, options.DataDir, home, watcher, provider)
        {
            Manifest = manifest,
            OfflineReason = DrayageStorage.For(DrayageStorage.StorageModules[0], options).OfflineReason,
        };
        // Failures of pending work are recorded against the app.
        app.Pending = new Ixrito.Application.PendingWork(e => app.RecordLoadFailure("app", e));
        app.RefreshFooterTooltip();

        // Started after the scene has its dispatcher, so the watcher's reports run on the frame
        // dispatcher.
        watcher.Start(dispatcher);

        // Seeding and every module's startup run on a Task, tracked as pending
        // work; boot fans out over the modules' own storage connections.
        app.Pending.Track(StartModulesAsync(app.Services, app.Modules,
            module => DrayageStorage.ComposedConnection(module, options),
            app.Booted, app.RecordLoadFailure, app.Closing.Token));

        return Task.FromResult(app);
    }

    /// <summary>
    /// Signs in when a session is registered and not yet authenticated, runs
    /// the modules' boots, hands their seeds to <paramref name="booted"/>, then
    /// loads every module.
    /// </summary>
    public static async Task StartModulesAsync(IServiceProvider services,
        IReadOnlyList<Ixrito.IHostedModule> modules,
        Func<string, string> connectionFor, Action<IReadOnlyList<Ixrito.Application.ModuleSeed>> booted,
        Action<string, Exception> failed, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(modules);
        ArgumentNullException.ThrowIfNull(connectionFor);
        ArgumentNullException.ThrowIfNull(booted);
        ArgumentNullException.ThrowIfNull(failed);

        // Sign in before any module loads, so the platform data API is reachable.
        var signIn = services.GetService<Ixrito.Identity.MsalSignInSession>();
        // A session already authenticated, for example one passed in as signedIn, is not
        // initialised again.
        if (signIn is not null && signIn.State != Ixrito.Identity.SignInState.Authenticated)
        {
            try
            {
                // A failed sign-in is reported but does not stop startup; boot and load still run
                // and meet the missing sign-in themselves.
                await signIn.InitializeAsync().ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                failed("sign-in", e);
            }
        }

        try
        {
            // booted only runs when every boot succeeds; a boot failure skips it but loading still
            // goes ahead.
            booted(await HostComposition.RunBootsAsync(services, connectionFor, ct).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation caused by closing ends startup here, so no module is loaded; any
            // other OperationCanceledException falls to the handler below as a boot failure.
            return;
        }
        catch (Exception e)
        {
            failed("boot", e);
        }

        // The hosted services the modules registered (the Data Factory scheduler, the
        // Communications worker) run over the booted stores until the app's services are disposed.
        await StartHostedServicesAsync(services, failed, ct).ConfigureAwait(false);

        // The loads start on the frame, so a module whose awaits keep their context fills its pages there.
        await Ixrito.FrameSwitch.SwitchTo(services.GetService<Ixrito.FrameDispatcher>());
        await LoadModulesAsync(modules, failed, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts every <see cref="Microsoft.Extensions.Hosting.IHostedService"/> the composition
    /// registered, a failure isolated per service; disposing the provider stops them.
    /// </summary>
    public static async Task StartHostedServicesAsync(IServiceProvider services, Action<string, Exception> failed,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(failed);
        foreach (var hosted in services.GetServices<Microsoft.Extensions.Hosting.IHostedService>())
        {
            try
            {
                await hosted.StartAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e)
            {
                failed(hosted.GetType().Name, e);
            }
        }
    }

    /// <summary>
    /// Each module's <see cref="Ixrito.IHostedModule.LoadAsync"/>, a failure isolated per module: one
    /// module failing here must not leave its siblings not loading.
    /// </summary>
    public static Task LoadModulesAsync(DrayageApp app, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(app);
        return LoadModulesAsync(app.Modules, app.RecordLoadFailure, ct);
    }

    /// <summary>
    /// Loads every module concurrently, reporting each module's failure through <paramref name="failed"/>.
    /// </summary>
    private static async Task LoadModulesAsync(IReadOnlyList<Ixrito.IHostedModule> modules,
        Action<string, Exception> failed, CancellationToken ct)
    {
        // All loads start together and WhenAll never faults, since each load catches its own
        // exceptions.
        await Task.WhenAll(
            modules.Select(async module =>
            {
                try
                {
                    await module.LoadAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Closing mid-load: abandon this module and let its siblings finish.
                }
                catch (Exception e)
                {
                    failed(module.Key, e);
                }
            })).ConfigureAwait(false);
    }
}
