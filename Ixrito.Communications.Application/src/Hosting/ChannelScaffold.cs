using System;
using System.Threading;
using System.Threading.Tasks;
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Messages;

namespace Ixrito.Communications.Application.Hosting;

/// <summary>
/// What the host needs in order to be able to send at all: a seeded SMTP
/// channel built from the configured seed options.
/// </summary>
public static class ChannelScaffold
{
    public const string SeedChannelId = "channel-smtp-seed";

    /// <summary>
    /// Writes one channel row, with one connection row and no routing rules,
    /// but only when NO channel row exists.
    ///
    /// <para>The only-when-empty gate is the point: an unconditional upsert
    /// would clobber a connection an operator has since changed.</para>
    /// </summary>
    public static async Task<bool> EnsureChannelAsync(
        IChannelStore store, SmtpSeedOptions options, CancellationToken ct = default)
    {
        if (options is null) return false;
        // Any existing channel, not just the seeded one, blocks seeding. This keeps a deleted seed
        // from reappearing at the next start.
        if ((await store.ListAsync(ct).ConfigureAwait(false)).Count > 0) return false;

        var channel = new Channel(
            SeedChannelId,
            Name: "SMTP",
            Transport: "SMTP",
            Enabled: true);

        var connection = new ChannelConnection(
            SeedChannelId,
            new Outbound(
                options.Host,
                options.Port,
                Encryption.StartTls,
                options.Username,
                new SecretRef(options.SecretName),
                AuthMechanism: "PLAIN",
                EnvelopeFrom: options.FromAddress,
                MaxConnections: 2,
                RatePerMinute: 60,
                RequireTls: true),
            // Inbound is left as a blank placeholder.
            new Inbound(
                InboundProtocol.Imap, "", 993, Encryption.SslOnConnect,
                "", new SecretRef(""), "", TimeSpan.Zero, AfterFetch.MarkRead),
            Array.Empty<RoutingRule>());

        // The channel is saved before its connection so the connection's channel id refers to a
        // row that already exists. If the second save fails, the channel stays without a
        // connection, and no later run will seed it again.
        await store.SaveAsync(channel, ct).ConfigureAwait(false);
        await store.SaveConnectionAsync(connection, ct).ConfigureAwait(false);
        return true;
    }
}
