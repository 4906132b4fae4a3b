using System.Net.Http;
using Ixrito;
using Ixrito.Application;
using Ixrito.Identity;
using Ixrito.Hosting;
using BriraBex.Application;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BriraBex;

/// <summary>The launch flow in front of <see cref="DrayageApp"/>: one scene/loop for the whole session.</summary>
public sealed class DrayageStartup
{
    private readonly DrayageAppManifest _manifest;
    private readonly DrayageAppOptions _options;
    // Overridable so a test can open the app without building the composition root.
    private readonly Func<UiScene, MsalSignInSession?, DrayageApp> _build;
    private readonly FrameDispatcher _startDispatcher;
    private SKSize _size;

    private DrayageStartup(DrayageAppManifest manifest, DrayageAppOptions options, UiScene scene, Func<UiScene, MsalSignInSession?, DrayageApp> build)
    {
        _manifest = manifest;
        _options = options;
        Scene = scene;
        _build = build;
        // The start dispatcher is kept so that closing the app can hand the scene back to it.
        _startDispatcher = scene.Dispatcher!;
    }

    /// <summary>The one scene every window of the session renders through.</summary>
    public UiScene Scene { get; }

    /// <summary>The app, once built; <c>null</c> while the start screen shows.</summary>
    public DrayageApp? App { get; private set; }

    /// <summary>The start flow; <c>null</c> once a profile resolved before the scene was built.</summary>
    public InstallStart? Start { get; private set; }

    /// <summary>The start screen, for renderers that draw it themselves; <c>null</c> as with <see cref="Start"/>.</summary>
    public StartScreen? Screen { get; private set; }

    /// <summary>Completes once the start has either opened the app or left its screen showing.</summary>
    public Task Started { get; private set; } = Task.CompletedTask;

    /// <param name="manifest">The user app to open into once a profile is ready.</param>
    /// <param name="options">The launch options seen before the session starts.</param>
    /// <param name="connect">Whether the user asked to open connected.</param>
    /// <param name="build">Overridable for tests; production builds the composition root against the signed-in session.</param>
    /// <param name="http">The host's HTTP client; overridable for tests that stub the network.</param>
    /// <param name="sessionFor">The install's own session over a connection; overridable for tests.</param>
    /// <param name="hasDatabase">Whether this machine knows a central database; overridable for tests.</param>
    public static async Task<DrayageStartup> BeginAsync(DrayageAppManifest manifest, DrayageAppOptions options, bool connect = false, Func<UiScene, MsalSignInSession?, DrayageApp>? build = null, HttpClient? http = null, Func<InstallConnection, IInstallSession>? sessionFor = null, Func<bool>? hasDatabase = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(options);
        // The default build blocks on the async composition, because the Ready handler that calls
        // it is synchronous.
        build ??= (scene, session) => DrayageAppComposition.BuildAsync(manifest, options, scene, session).GetAwaiter().GetResult();
        // When the gate opens, the app is built directly, with no start screen in front of it.
        if (InstallStart.Gate(options, connect, hasDatabase ?? InstallStart.MachineHasDatabase) is StartGate.Skip)
        {
            // On the open path no scene is passed, so the composition supplies its own and the
            // startup adopts it.
            var opened = await DrayageAppComposition.BuildAsync(manifest, options, null, null);
            return new DrayageStartup(manifest, options, opened.Scene, build) { App = opened };
        }
        // One scene for the session's life: the start screen and then the app render through the same one,
        // and switching installs or signing in never copies UI between scenes.
        var scene = new UiScene { Background = Theme.Current.Color.AppBackground, Dispatcher = FrameDispatcherRegistration.AddFrameDispatcher(new ServiceCollection()) };
        var startup = new DrayageStartup(manifest, options, scene, build);
        // The start is told whether this is the admin app.
        var adminApp = ReferenceEquals(manifest, DrayageApps.Admin);
        var context = new SceneContext(scene);
        // A client created here is never disposed by this class; its fifteen-second timeout bounds
        // each start-flow request.
        var httpClient = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        var start = new InstallStart(
            adminApp,
            options,
            httpClient,
            sessionFor ?? (connection => new MsalInstallSession(new MsalSignInSession(InstallSignIn.Options(connection, options)))),
            context);
        startup.Start = start;
        startup.Screen = new StartScreen(manifest.Title, start);
        scene.Root = startup.Screen;
        // Ready opens the app; Changed closes it only when the start has left the Ready and
        // Working steps.
        start.Ready += startup.Open;
        // A sign-out or an install change brings the start screen back and disposes the app.
        start.Changed += startup.CloseIfSignedOut;
        startup.Started = start.BeginAsync();
        return startup;
    }

    /// <summary>Lay out what is showing — the start screen still, or the app once it has opened.</summary>
    public void Resize(float width, float height)
    {
        _size = new SKSize(width, height);
        if (App is { } app)
        {
            app.Resize(width, height);
            return;
        }
        if (Screen is { } screen)
        {
            screen.Bounds = SKRect.Create(0, 0, width, height);
            screen.Layout();
        }
    }

    private void Open()
    {
        // A second Ready event, or a start with no session, builds nothing.
        if (App is not null || Start is not { Session: var session })
        {
            return;   // a second Ready cannot build the app twice
        }
        // Built only now, so its pump and lifecycle bridge are serving the loop the scene already has.
        var app = _build(Scene, session?.Msal);
        App = app;
        AccountChip.Attach(app, Start, _options);
        // A zero width means no Resize has arrived yet, so the app waits for the first one.
        if (_size.Width > 0)
        {
            app.Resize(_size.Width, _size.Height);
        }
    }

    private void CloseIfSignedOut()
    {
        if (App is not { } app || Start is not { Step: not (StartStep.Ready or StartStep.Working) } || Screen is not { } screen)
        {
            return;   // no app, still ready or working, or no screen — nothing to undo
        }
        App = null;
        // Popups are closed and the app's dispatcher, error and accelerator hooks cleared before
        // disposing it, so nothing of the app stays wired into the shared scene.
        Scene.CloseAllPopups();
        Scene.Root = screen;
        // The app installed its own dispatcher on the scene; the start dispatcher has to serve the
        // screen again.
        Scene.Dispatcher = _startDispatcher;
        Scene.OnDispatchError = null;
        Scene.AcceleratorHandler = null;
        app.Dispose();
        if (_size.Width > 0)
        {
            // This re-enters Resize with App now null, so the stored size goes to the start
            // screen.
            Resize(_size.Width, _size.Height);
        }
    }

    /// <summary>
    /// A view model's answers joining the scene's loop.
    /// </summary>
    /// <remarks>
    /// Posts onto the scene's dispatcher when it has one, and runs the callback inline when it has none.
    /// </remarks>
    private sealed class SceneContext(UiScene scene) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            if (scene.Dispatcher is { } dispatcher)
            {
                dispatcher.Post(d, state);
                return;
            }
            // Without a dispatcher the callback runs inline on the posting thread.
            d(state);
        }
    }
}
