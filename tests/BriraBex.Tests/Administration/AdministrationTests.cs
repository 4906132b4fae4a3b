/*
 * Tests the administration module's session, environments, security settings, channel keys and
 * hosted pages against a fake platform reached over HTTP. Compose builds the headless module with
 * its storage. When it is given a handler, it also binds a platform HttpClient whose bearer
 * handler attaches the token from an IAccessTokenSource before the inner handler answers; passing
 * null leaves the platform unbound. The fake's Asked list shows what was requested and with which
 * token, and tests change the fake's state between calls, for example taking it down or bringing
 * it back.
 */
using System.Net.Sockets;
using Ixrito;
using Ixrito.Administration;
using Ixrito.Administration.Application;
using Ixrito.Administration.Storage;
using Ixrito.Identity;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BriraBex.Tests.Administration;

public sealed class AdministrationTests
{
    /// <summary>
    /// The token can be changed partway through a test; a null token opens the session as
    /// SignedOut, as a test below shows.
    /// </summary>
    private sealed class Tokens(string? token) : IAccessTokenSource
    {
        public string? Token { get; set; } = token;
        public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken) => Task.FromResult(Token);
    }

    /// <summary>The module as DrayageModules.Administration composes it: the platform (when one is bound) reached
    /// over HTTP through the bearer token handler.</summary>
    private static ServiceProvider Compose(HttpMessageHandler? platform, IAccessTokenSource? tokens = null, string address = "http://127.0.0.1:5081/")
    {
        var services = new ServiceCollection();
        AdministrationModuleRegistration.AddAdministrationModule(services, AdministrationEdition.Headless);
        AdministrationStorageRegistration.AddAdministrationStorage(services, "mongodb://127.0.0.1:27017", "administration");
        if (platform is not null)
        {
            // The platform client is registered only when a handler is given, and every request
            // passes through the bearer handler before reaching it.
            AdministrationStorageRegistration.AddAdministrationPlatform(services, _ =>
                new HttpClient(new BearerTokenHandler(tokens ?? new Tokens(null)) { InnerHandler = platform }) { BaseAddress = new Uri(address) });
        }

        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task Signing_in_opens_the_session_with_the_token_on_every_call()
    {
        var platform = new FakePlatform { Enforcement = true };
        using var sp = Compose(platform, new Tokens("admin"));

        // Opening asks for health, then me, then security/config, and each request carries the
        // token.
        var state = await sp.GetRequiredService<AdministrationSession>().OpenAsync();

        Assert.Equal((SessionMode.Open, PlatformReach.Answered, AdministrationEdition.Customer), (state.Mode, state.Reach, state.Edition));
        Assert.Equal("admin@contoso.com", state.Account);
        Assert.Equal(["GET health · admin", "GET me · admin", "GET security/config · admin"], platform.Asked);
    }

    [Fact]
    public async Task A_session_the_platform_refuses_is_locked_whether_signed_out_or_not_an_administrator()
    {
        var tokens = new Tokens(null);
        using var sp = Compose(new FakePlatform { Enforcement = true }, tokens);
        var session = sp.GetRequiredService<AdministrationSession>();

        // With no token the session is SignedOut; with a non-administrator token the account is
        // known but Refused. Both cases lock the session.
        var signedOut = await session.OpenAsync();
        Assert.Equal((SessionMode.Locked, PlatformReach.SignedOut), (signedOut.Mode, signedOut.Reach));

        tokens.Token = "clerk";
        var refused = await session.OpenAsync();
        Assert.Equal((SessionMode.Locked, PlatformReach.Refused, "clerk@contoso.com"), (refused.Mode, refused.Reach, refused.Account));
    }

    [Fact]
    public async Task A_platform_that_does_not_answer_is_unreachable_and_none_bound_is_not_served()
    {
        // A port nothing listens on: the real handler's connection is refused.
        var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A real handler is used, so the failure is a genuine socket refusal, reported as
        // "connection refused".
        using var down = Compose(new HttpClientHandler(), address: $"http://127.0.0.1:{port}/");
        var unreachable = await down.GetRequiredService<AdministrationSession>().OpenAsync();
        // A platform that cannot be reached gives NoEdition rather than Locked.
        Assert.Equal((SessionMode.NoEdition, PlatformReach.Unreachable), (unreachable.Mode, unreachable.Reach));
        Assert.Equal("No answer: connection refused.", unreachable.Detail);

        // With no platform bound, both the session and the environments service report NotServed.
        using var none = Compose(null);
        var notServed = await none.GetRequiredService<AdministrationSession>().OpenAsync();
        Assert.Equal((SessionMode.NoEdition, PlatformReach.NotServed), (notServed.Mode, notServed.Reach));
        Assert.Equal(PlatformReach.NotServed, (await none.GetRequiredService<EnvironmentsService>().ListAsync()).Reach);
    }

    [Fact]
    public async Task Environments_are_listed_in_order_a_chosen_one_is_remembered_and_a_bad_name_never_reaches_the_platform()
    {
        var platform = new FakePlatform();
        using var sp = Compose(platform);
        var environments = sp.GetRequiredService<EnvironmentsService>();

        var listed = (await environments.ListAsync()).Value;
        Assert.Equal(["dev", "prod"], listed.Select(e => e.Name));
        Assert.Equal(EnvironmentType.Production, listed[1].Type);

        var context = sp.GetRequiredService<EnvironmentContext>();
        context.Offer(listed);
        // Choose takes an environment id and returns false for an unknown one; "e2" is prod, as
        // the next context shows.
        Assert.True(context.Choose("e2"));
        Assert.False(context.Choose("gone"));
        // A new context over the same memory restores prod once it is offered the list, so the
        // choice lives in IEnvironmentMemory and not in the context.
        var next = new EnvironmentContext(sp.GetRequiredService<IEnvironmentMemory>());
        next.Offer(listed);
        Assert.Equal("prod", next.Current?.Name);

        // The request count is taken before the call, so an unchanged count shows that the bad
        // name was refused locally.
        var asked = platform.Asked.Count;
        var refused = await environments.CreateAsync("QA env", EnvironmentType.Staging);
        Assert.Equal((PlatformReach.Failed, EnvironmentName.Rule), (refused.Reach, refused.Detail));
        Assert.Equal(asked, platform.Asked.Count);

        Assert.Equal(EnvironmentType.Staging, (await environments.CreateAsync("qa", EnvironmentType.Staging)).Value.Type);
        // The second create repeats an existing name and is refused as Failed.
        Assert.Equal(PlatformReach.Failed, (await environments.CreateAsync("qa", EnvironmentType.Staging)).Reach);
        // The listing is not in creation order: qa sits between dev and prod.
        Assert.Equal(["dev", "qa", "prod"], (await environments.ListAsync()).Value.Select(e => e.Name));
    }

    [Fact]
    public async Task Enforcement_toggled_is_sent_and_read_back_with_the_consent_url()
    {
        var platform = new FakePlatform();
        using var sp = Compose(platform, new Tokens("admin"));

        // Returns both the toggle's result and the overview read back afterwards.
        var (toggle, overview) = await sp.GetRequiredService<SecurityService>().SetEnforcementAsync(true);

        Assert.True(toggle.IsAnswered);
        Assert.True(platform.Enforcement);
        // Enforcement reads back as on, with the config version now 2.
        Assert.Equal((true, 2L), (overview.Config.Value.Enforcement, overview.Config.Value.ConfigVersion));
        Assert.Equal("Enforcement on · Graph consent missing", overview.Summary);
        Assert.StartsWith("https://login.microsoftonline.com/t1/adminconsent", overview.Consent.Value.ConsentUrl);
    }

    [Fact]
    public async Task Channel_keys_are_minted_rotated_hooked_and_revoked()
    {
        using var sp = Compose(new FakePlatform());
        var keys = sp.GetRequiredService<IApiKeys>();

        // A key with no scopes is refused.
        Assert.Equal(PlatformReach.Failed, (await keys.MintChannelKeyAsync("Contoso", [], null)).Reach);
        var minted = (await keys.MintChannelKeyAsync("Contoso", ["drayage"], null)).Value;
        Assert.StartsWith("ixck_", minted.Plaintext);
        // Rotation keeps the key's id but issues new plaintext.
        var rotated = (await keys.RotateChannelKeyAsync(minted.Id)).Value;
        Assert.Equal(minted.Id, rotated.Id);
        Assert.NotEqual(minted.Plaintext, rotated.Plaintext);
        Assert.True((await keys.SetChannelKeyWebhookAsync(minted.Id, "https://hooks.contoso.com/ixrito")).IsAnswered);
        Assert.True((await keys.RevokeChannelKeyAsync(minted.Id)).IsAnswered);

        // A revoked key is still listed, flagged as revoked and still showing its webhook.
        var key = Assert.Single((await keys.ListChannelKeysAsync()).Value);
        Assert.Equal(("Contoso", true, true), (key.Customer, key.HasWebhook, key.Revoked));
        // A revoked key can no longer be rotated.
        Assert.Equal(PlatformReach.Failed, (await keys.RotateChannelKeyAsync(minted.Id)).Reach);
    }

    [Fact]
    public async Task The_module_shows_the_unreachable_page_and_retry_opens_its_shell()
    {
        // The platform starts down, so loading lands on the unreachable page.
        var platform = new FakePlatform { Down = true };
        using var sp = Compose(platform, new Tokens("admin"));
        var module = sp.GetServices<IHostedModule>().OfType<AdministrationHostedModule>().Single();
        var app = module.App;
        var scene = new UiScene { Root = module.Shell };
        await module.LoadAsync();
        // Bounds are set after loading and before the first render, which lays the shell out at
        // 1280×800.
        module.Shell.Bounds = SKRect.Create(0, 0, 1280, 800);
        SceneDriver.Render(scene, 1280, 800, 4);
        Assert.Same(app.Unreachable, module.Shell.CurrentPage);

        platform.Down = false;
        SceneDriver.Click(scene, app.Unreachable.RetryButton);
        // Retry starts asynchronous work; WhenIdleAsync waits for it to finish before the page is
        // rendered and checked.
        await app.Pending.WhenIdleAsync();
        SceneDriver.Render(scene, 1280, 800, 4);
        Assert.Same(app.Overview, module.Shell.CurrentPage);
        Assert.Equal(SessionMode.Open, app.Mode);

        SceneDriver.Click(scene, app.Shell.EnvironmentSelector);
        SceneDriver.Render(scene, 1280, 800);
        // The popup lists each environment followed by a manage entry, and the last row is the one
        // clicked next.
        Assert.Equal(["dev · dev", "prod · prod", "Manage environments…"], scene.PopupItemLabels);
        SceneDriver.Click(scene, scene.PopupItemRows[^1]);
        await app.Pending.WhenIdleAsync();
        Assert.Same(app.Environments, module.Shell.CurrentPage);
    }
}
