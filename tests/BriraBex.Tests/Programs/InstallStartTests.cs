/*
 * Drives the start flow against an in-process HttpMessageHandler that serves the install's address
 * lookup and an access check that needs the session's token. The connect test goes through
 * DrayageStartup and its start screen on a dedicated thread. The other tests call InstallStart
 * directly with a synchronization context that runs posted callbacks at once, so each awaited step
 * has settled when it returns.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using BriraBex.Application;
using Ixrito;
using Ixrito.Hosting;
using Ixrito.Identity;

namespace BriraBex.Tests.Programs;

/// <summary>The start flow against an install answered in-process: its address lookup, its platform's access check, and a person's session.</summary>
public sealed class InstallStartTests
{
    /// <summary>
    /// The connection the lookup document describes; tests that write it to the profile begin at
    /// sign-in without any lookup.
    /// </summary>
    internal static readonly InstallConnection Published = new("Acme Drayage", "acme.test", "https://api.acme.test/",
        "https://data.acme.test/", "client-1", "https://login.acme.test/tenant", ["api://acme/.default"]);

    private const string Lookup = """
        {"name":"Acme Drayage","apiUrl":"https://api.acme.test/","dataUrl":"https://data.acme.test/",
         "clientId":"client-1","authority":"https://login.acme.test/tenant","scopes":["api://acme/.default"]}
        """;

    /// <summary>acme.test publishes its install; down.test cannot be reached; the platform answers <paramref name="access"/> to a bearer of the session's token.</summary>
    private sealed class Install(HttpStatusCode access = HttpStatusCode.OK, string? refusal = null) : HttpMessageHandler
    {
        public readonly List<string> Asked = [];

        /// <summary>
        /// Records each URL asked. down.test throws as a refused connection would, and the install
        /// host's well-known path returns the lookup. The me and security/config endpoints answer
        /// 401 without the bearer token the session hands out, otherwise the configured status with
        /// an optional error body. Anything else is 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!;
            Asked.Add(url.AbsoluteUri);
            if (url.Host == "down.test") throw new HttpRequestException("Connection refused (down.test:443)");
            var answer = url.AbsoluteUri switch
            {
                "https://acme.test/.well-known/brirabex" => new HttpResponseMessage(HttpStatusCode.OK) { Content = Json(Lookup) },
                "https://api.acme.test/me" or "https://api.acme.test/security/config" =>
                    request.Headers.Authorization?.ToString() != "Bearer t0k3n" ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
                    : new HttpResponseMessage(access) { Content = Json(refusal is null ? "{}" : $$"""{"error":"{{refusal}}"}""") },
                _ => new HttpResponseMessage(HttpStatusCode.NotFound),
            };
            return Task.FromResult(answer);
        }

        private static StringContent Json(string text) => new(text, Encoding.UTF8, "application/json");
    }

    /// <summary>
    /// Signing in only sets a flag, and a silent token is given only while signed in, so an access
    /// check before sign-in would get 401.
    /// </summary>
    private sealed class Session : IInstallSession
    {
        public bool IsSignedIn { get; private set; }
        public string? AccountName => "dana@acme.test";
        public string? LastError => null;
        public MsalSignInSession Msal => null!;
        public Task InitializeAsync() => Task.CompletedTask;
        public Task SignInAsync() { IsSignedIn = true; return Task.CompletedTask; }
        public Task<string?> SilentTokenAsync(CancellationToken ct) => Task.FromResult(IsSignedIn ? "t0k3n" : null);
        public Task SignOutAsync() { IsSignedIn = false; return Task.CompletedTask; }
    }

    private sealed class Inline : SynchronizationContext
    {
        /// <summary>
        /// Runs each posted callback inline on the posting thread instead of queuing it.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => d(state);
    }

    private static DrayageAppOptions NewProfile() => new([], Directory.CreateTempSubdirectory("profile").FullName);

    [Fact]
    public void Connect_screen_refuses_an_empty_unreachable_or_unknown_address_and_keeps_the_install_it_finds() => HostThread.RunOnDedicatedThread(async () =>
    {
        var options = NewProfile();
        var install = new Install();
        // The build callback throws, so reaching the app would fail the test. hasDatabase false
        // with connect false sends startup to the connect screen.
        var startup = await DrayageStartup.BeginAsync(DrayageApps.User, options, connect: false, build: (_, _) => throw new InvalidOperationException("not signed in"),
            http: new HttpClient(install), sessionFor: _ => new Session(), hasDatabase: () => false);
        await startup.Started;
        var (scene, screen) = (startup.Scene, startup.Screen!);
        Assert.Same(screen, scene.Root);
        startup.Resize(800, 600);
        // Renders repeatedly for up to ten seconds until work has stopped and the expected heading
        // shows, then returns the start message.
        string Shows(string heading)
        {
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(5))
            {
                SceneDriver.Render(scene);
                if (startup.Start!.Step != StartStep.Working && screen.Heading == heading) break;
            }
            Assert.Equal(heading, screen.Heading);
            return startup.Start!.Message ?? "";
        }
        void Connect(string typed)
        {
            SceneDriver.Render(scene);
            SceneDriver.Click(scene, screen.Address);
            screen.Address.Text = "";
            foreach (var c in typed) scene.TextInput(c);
            SceneDriver.Click(scene, screen.Actions[StartScreen.ConnectLabel]);
        }

        // An empty address gets a prompt. An unreachable host reports the exception's message, and
        // a host whose lookup answers 404 reports that no install answers.
        Connect("");
        Assert.Equal("Enter your company's BriraBex address.", Shows("Connect to BriraBex"));
        Connect("down.test");
        Assert.Equal("Couldn't connect to down.test: Connection refused (down.test:443).", Shows("Connect to BriraBex"));
        Connect("wrong.test");
        Assert.Equal("Couldn't connect to wrong.test: no BriraBex install answers there.", Shows("Connect to BriraBex"));
        Connect("acme.test");
        Shows("Sign in to Acme Drayage");
        Assert.Equal(("Acme Drayage", "acme.test", "https://data.acme.test/"),
            (startup.Start!.Connection?.Name, startup.Start.Connection?.Host, startup.Start.Connection?.DataUrl));
        // The found install is written to the profile for the next start.
        Assert.Equal("acme.test", InstallConnectionStore.Read(options)?.Host);
        // The lookup is the https well-known path on the typed host.
        Assert.Contains("https://wrong.test/.well-known/brirabex", install.Asked);
        // No app is built before sign-in.
        Assert.Null(startup.App);
        return 0;
    });

    [Fact]
    public async Task Signing_in_to_the_kept_install_is_ready_signing_out_asks_again_and_another_install_forgets_it()
    {
        var options = NewProfile();
        InstallConnectionStore.Write(options, Published);
        var install = new Install();
        var session = new Session();
        // With false, the access check asks /me; the refusal test passes true, which asks
        // /security/config and names the admin app in its message.
        var start = new InstallStart(false, options, new HttpClient(install), _ => session, new Inline());
        var ready = 0;
        start.Ready += () => ready++;

        await start.BeginAsync();
        Assert.Equal((StartStep.SignIn, 0), (start.Step, ready));
        await start.SignInAsync();
        // Sign-in passes the access check and reaches Ready, raising Ready once with no message.
        Assert.Equal((StartStep.Ready, 1, null), (start.Step, ready, start.Message));
        Assert.Equal("https://api.acme.test/me", install.Asked.Last());

        // Signing out returns to SignIn and signs the session out, but keeps the connection.
        await start.SignOutAsync();
        Assert.Equal((StartStep.SignIn, false), (start.Step, session.IsSignedIn));
        Assert.Equal(Published.Name, start.Connection?.Name);

        // Changing install clears connection and session and deletes the stored connection file;
        // Ready is not raised again.
        await start.ChangeInstallAsync();
        Assert.Equal((StartStep.Connect, null, null), (start.Step, start.Connection, start.Session));
        Assert.False(File.Exists(InstallConnectionStore.PathFor(options)));
        Assert.Equal(1, ready);
    }

    [Fact]
    public async Task A_platform_that_forbids_the_person_refuses_with_its_own_words()
    {
        var options = NewProfile();
        InstallConnectionStore.Write(options, Published);
        // The platform answers 403 with its own error text in the body.
        var install = new Install(HttpStatusCode.Forbidden, "dana@acme.test holds no admin role.");
        var start = new InstallStart(true, options, new HttpClient(install), _ => new Session(), new Inline());
        var ready = 0;
        start.Ready += () => ready++;

        await start.BeginAsync();
        await start.SignInAsync();
        Assert.Equal((StartStep.Refused, 0), (start.Step, ready));
        // The refusal message combines the account, the app, the install's name and the platform's
        // error text.
        Assert.Equal("dana@acme.test isn't let into BriraBex Admin at Acme Drayage: dana@acme.test holds no admin role. "
            + "Ask your administrator, or sign in with another account.", start.Message);
        Assert.Equal("https://api.acme.test/security/config", install.Asked.Last());
    }
}
