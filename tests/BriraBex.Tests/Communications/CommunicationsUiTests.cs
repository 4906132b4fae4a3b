/*
 * Composes the communications module with the local relay channel seeded, files one message, then
 * drives the shell off screen to its message log and checks that the log lists that message alone.
 */
using Ixrito;
using Ixrito.Communications;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace BriraBex.Tests.Communications;

public sealed class CommunicationsUiTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    [Fact]
    public async Task The_communications_module_opens_and_its_message_log_lists_a_stored_message()
    {
        await using var host = await CommsHost.ComposeAsync(mongo.ConnectionString);
        // The token makes the subject unique, and each compose gets a new database, so exactly one
        // row is expected.
        var subject = "Log " + CommsHost.Token();
        await host.GetRequiredService<IMessageDispatcher>().DispatchAsync(
            new OutgoingMessage("Tests", new Recipient("dock@localhost"), subject, "Body"));
        var module = Assert.IsType<CommunicationsHostedModule>(Assert.Single(host.GetServices<IHostedModule>()));
        await module.LoadAsync();
        module.Shell.Bounds = SKRect.Create(0, 0, 1280, 800);
        var scene = new UiScene { Root = module.Shell };
        // A frame is drawn first so the rail's buttons have bounds for the click to land on.
        SceneDriver.Render(scene, 1280, 800);

        SceneDriver.Click(scene, module.Shell.Nav.Children.Single(c => c.Tooltip == CommunicationsShell.Destinations.MessageLog));
        // Waits until the module's pending work is idle, so the log has its rows before the frame
        // is drawn.
        await module.Pending.WhenIdleAsync();
        SceneDriver.Render(scene, 1280, 800, 4);

        var log = module.App.MessageLog;
        Assert.Same(log, module.Shell.CurrentPage);
        var row = Assert.Single(log.Grid.Items.Cast<Message>());
        Assert.Equal((subject, MessageState.Queued, 1), (row.Subject, row.State, log.Total));
    }
}
