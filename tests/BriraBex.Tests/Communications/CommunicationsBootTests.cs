/*
 * Boots the communications module with SMTP settings given only through environment variables and
 * checks what the boot seeds: one sending channel when a secret is named, and none when it is not.
 * bootOnly keeps CommsHost from running its own seed step, so the roster shows the boot's work
 * alone.
 */
using BriraBex.Tests.Start;
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;
using Microsoft.Extensions.DependencyInjection;

namespace BriraBex.Tests.Communications;

/// <summary>
/// Tests in the "process environment" collection run one at a time, since EnvironmentScope sets
/// variables the whole process reads.
/// </summary>
[Collection("process environment")]
public sealed class CommunicationsBootTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    [Fact]
    public async Task The_boot_seeds_one_smtp_channel_from_the_environment_and_none_without_a_secret()
    {
        // The host value has spaces around it and the port is text; the assertions below show the
        // host trimmed and the port read as 2525.
        using (new EnvironmentScope().Set(SmtpSeedOptions.HostVar, " 127.0.0.1 ").Set(SmtpSeedOptions.PortVar, "2525")
                   .Set(SmtpSeedOptions.UsernameVar, "ops").Set(SmtpSeedOptions.FromVar, "ops@localhost")
                   .Set(SmtpSeedOptions.SecretVar, "smtp-relay"))
        {
            await using var host = await CommsHost.ComposeAsync(mongo.ConnectionString, bootOnly: true);
            var channel = Assert.Single(await host.GetRequiredService<ChannelService>().RosterAsync());
            Assert.Equal((ChannelScaffold.SeedChannelId, "SMTP", true), (channel.Id, channel.Name, channel.IsSending));
            var relay = (await host.GetRequiredService<IChannelStore>().ConnectionAsync(channel.Id))!.Out!;
            // No encryption is set in this scope, and the seeded relay uses StartTls.
            Assert.Equal(("127.0.0.1", 2525, "ops", "ops@localhost", "smtp-relay", Encryption.StartTls),
                (relay.Host, relay.Port, relay.User, relay.EnvelopeFrom, relay.Secret.Key, relay.Encryption));
        }

        // A secret left unset seeds nothing: a message filed then waits, bound to no channel.
        using (new EnvironmentScope().Set(SmtpSeedOptions.HostVar, "127.0.0.1").Set(SmtpSeedOptions.FromVar, "ops@localhost")
                   .Set(SmtpSeedOptions.SecretVar, null))
        {
            await using var host = await CommsHost.ComposeAsync(mongo.ConnectionString, bootOnly: true);
            Assert.Empty(await host.GetRequiredService<ChannelService>().RosterAsync());
            var waiting = await host.GetRequiredService<IMessageDispatcher>().DispatchAsync(
                new OutgoingMessage("Tests", new Recipient("someone@localhost"), "Nowhere to go", "Body"));
            // With no channel to bind to, dispatch still stores the message, Queued with an empty
            // channel id.
            Assert.Equal((MessageState.Queued, ""), (waiting.State, waiting.ChannelId));
        }
    }
}
