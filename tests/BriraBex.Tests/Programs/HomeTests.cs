/*
 * Tests that a form file written into the profile's forms folder reaches the home rail. A watcher
 * posts folder changes to a frame dispatcher, and the test drains that dispatcher until the shell
 * lists a form or ten seconds pass. Before that, the rail holds a single item with the empty
 * label.
 */
using System.Diagnostics;
using Ixrito;
using Ixrito.Markup;

namespace BriraBex.Tests.Programs;

public sealed class HomeTests
{
    private const string Form = """
        {"root":{"type":"StackPanel","children":[{"type":"Label","name":"container","properties":{"text":"Container"}}]}}
        """;

    [Fact]
    public void A_form_dropped_into_the_forms_folder_shows_on_the_home_rail()
    {
        var folder = HomeForms.EnsureFolder(Directory.CreateTempSubdirectory("profile").FullName);
        var home = new HomeShell(folder);
        Assert.Equal(HomeShell.EmptyLabel, Assert.Single(home.Nav.Items).Text);
        var empty = home.CurrentPage;
        var dispatcher = new FrameDispatcher();
        using var watcher = new HomeFormsWatcher(folder, home.Touched);
        watcher.Start(dispatcher);

        File.WriteAllText(Path.Combine(folder, "gate-moves.form.json"), Form);
        // Watcher work takes effect only when the dispatcher is drained, so the loop drains every
        // 20 ms.
        for (var wait = Stopwatch.StartNew(); home.Forms.Count == 0 && wait.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(20))
            dispatcher.Drain();

        // The rail label comes from the file name: "gate-moves.form.json" shows as "Gate moves".
        Assert.Equal("Gate moves", Assert.Single(home.Nav.Items).Text);
        Assert.NotSame(empty, home.CurrentPage);
        Assert.IsType<Form>(home.CurrentPage);
    }
}
