/*
 * Tests host settings kept in the profile folder through three routes. A value is typed into the
 * settings surface, the surface is reached from each module's Settings destination, or
 * ProfileHostSettings is called directly. That class validates each value and writes a file that a
 * fresh instance reads back.
 */
using BriraBex.Application;
using Ixrito;
using Ixrito.Administration;
using Ixrito.Hosting;
using Ixrito.Monitor;
using Ixrito.Settings;
using Ixrito.Settings.Ui;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BriraBex.Tests.Programs;

public sealed class HostSettingsTests
{
    private static DrayageAppOptions NewProfile() => new([], Directory.CreateTempSubdirectory("profile").FullName);

    /// <summary>
    /// Depth-first search for the first element of type T; the result is null when none is found.
    /// </summary>
    private static T Find<T>(UiElement element) where T : UiElement =>
        element as T ?? element.Children.Select(Find<T>).FirstOrDefault(found => found is not null)!;

    [Fact]
    public void Settings_page_saves_a_host_setting_to_the_profile_and_reverts_a_refused_environment_name()
    {
        var options = NewProfile();
        var services = new ServiceCollection();
        HostComposition.AddHostCore(services, options);
        services.AddSingleton<ISettingsContributor, HostSettingsContributor>();
        using var provider = services.BuildServiceProvider();
        var surface = DrayageAppComposition.BuildSettingsSurface(provider);
        surface.SelectForTest(HostSettingsContributor.Category);
        surface.Bounds = SKRect.Create(0, 0, 1000, 700);
        var scene = new UiScene { Root = surface };
        SceneDriver.Render(scene, 1000, 700);
        var rows = Find<SettingsRows>(surface);
        var box = Assert.IsType<TextBox>(rows.ControlFor(HostSettingKeys.Environment));
        // Clicks the box, clears it, types each character, commits with Enter and renders again,
        // as a person would.
        void Type(string text)
        {
            SceneDriver.Click(scene, box);
            box.Text = "";
            foreach (var c in text) scene.TextInput(c);
            scene.KeyDown(new KeyEvent(Key.Enter, KeyModifiers.None));
            SceneDriver.Render(scene, 1000, 700);
        }
        var file = Path.Combine(options.DataDir, ProfileHostSettings.FileName);

        // "Dev-1" is refused: the box reverts to empty and no profile file is written.
        Type("Dev-1");
        Assert.Equal("", box.Text);
        Assert.False(File.Exists(file));

        // "dev1" is kept: it is read back through a new ProfileHostSettings and stored in the file
        // under the host.environment key.
        Type("dev1");
        Assert.Equal("dev1", box.Text);
        Assert.Equal("dev1", ProfileHostSettings.For(options).Get(HostSettingKeys.Environment));
        Assert.Contains("\"host.environment\": \"dev1\"", File.ReadAllText(file));
    }

    [Fact]
    public void Settings_row_of_each_module_opens_the_host_settings_and_keeps_a_change_in_the_profile() => HostThread.RunOnDedicatedThread(async () =>
    {
        var options = NewProfile() with { AllowRemote = false };
        using var user = await DrayageAppComposition.BuildAsync(DrayageApps.User, options);
        using var admin = await DrayageAppComposition.BuildAsync(DrayageApps.Admin, NewProfile() with { AllowRemote = false });
        // In the admin app, both Administration's and Monitor's Settings destinations show the
        // settings surface.
        Assert.All([admin.Modules.OfType<AdministrationHostedModule>().Single().App.PageFor("Settings"),
            admin.Modules.OfType<MonitorHostedModule>().Single().Pages["Settings"]], page => Assert.IsType<SettingsSurface>(page));

        // In the user app, showing the drayage module and choosing Settings opens the surface. A
        // URL typed there and committed with Enter is saved to the profile.
        Assert.True(user.Host.Show("drayage") && user.Host.Current!.Shell.SelectDestination("Settings"));
        var surface = Assert.IsType<SettingsSurface>(user.Host.Current.Shell.CurrentPage);
        user.Resize(1000, 700);
        SceneDriver.Render(user.Scene, 1000, 700);
        var box = Assert.IsType<TextBox>(Find<SettingsRows>(surface).ControlFor(HostSettingKeys.DataApiUrl));
        SceneDriver.Click(user.Scene, box);
        foreach (var c in "http://127.0.0.1:9") user.Scene.TextInput(c);
        user.Scene.KeyDown(new KeyEvent(Key.Enter, KeyModifiers.None));
        Assert.Equal("http://127.0.0.1:9", ProfileHostSettings.For(options).Get(HostSettingKeys.DataApiUrl));
        return 0;
    });

    [Fact]
    public void Profile_refuses_a_platform_off_this_machine_without_https_and_an_environment_changed_once_set()
    {
        var options = NewProfile();
        var settings = ProfileHostSettings.For(options);
        // A platform URL off this machine must use https, and a bare host name is refused.
        // Loopback over http is allowed, and surrounding spaces are trimmed before saving.
        Assert.Throws<ArgumentException>(() => settings.Set(HostSettingKeys.PlatformUrl, "http://platform.acme.test"));
        Assert.Throws<ArgumentException>(() => settings.Set(HostSettingKeys.PlatformUrl, "platform.acme.test"));
        settings.Set(HostSettingKeys.PlatformUrl, "http://127.0.0.1:5080");
        settings.Set(HostSettingKeys.PlatformUrl, " https://platform.acme.test ");
        settings.Set(HostSettingKeys.Environment, "prod2");
        // Once an environment is set, a different one is refused with InvalidOperationException;
        // the reread keeps "prod2".
        Assert.Throws<InvalidOperationException>(() => settings.Set(HostSettingKeys.Environment, "prod3"));

        var reread = ProfileHostSettings.For(options);
        Assert.Equal(("prod2", "https://platform.acme.test"), (reread.Get(HostSettingKeys.Environment), reread.Get(HostSettingKeys.PlatformUrl)));
    }
}
