using Ixrito.Application;
using Ixrito.Communications;
using Ixrito.Communications.Adapters;
using Ixrito.Communications.Agents;
using Ixrito.Communications.Application;
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Storage;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;

namespace BriraBex.Tests.Communications;

/// <summary>
/// The communications module composed as 001's DrayageModules.Communications registers it (its storage as
/// HeadlessModules.CommunicationsStorageFor adds it; plus the invoice delivery Accounting adds), over the MongoDB stand-in, booted as the program boots its modules; and the local
/// mail servers of .ci/mail-setup.sh (postfix on 25, dovecot IMAP on 143, mailbox comms / comms-secret).
/// </summary>
internal static class CommsHost
{
    public const string Mailbox = "comms@localhost";
    public const string MailboxPassword = "comms-secret";

    /// <summary>The local relay as an operator would seed it: no user, so no credential is looked up.</summary>
    public static SmtpSeedOptions Relay(int port = 25) => new("127.0.0.1", port, "", Mailbox, "relay");

    /// <summary>Composed and booted; then the boot's own seed step runs with <paramref name="seed"/> (the local relay
    /// by default) rather than IXRITO_SMTP_*, unless <paramref name="bootOnly"/>.</summary>
    public static async Task<ServiceProvider> ComposeAsync(string connection, ISecretStore? secrets = null,
        SmtpSeedOptions? seed = null, bool bootOnly = false)
    {
        var services = new ServiceCollection();
        if (secrets is not null) services.AddSingleton(secrets);
        CommunicationsModuleRegistration.AddCommunicationsModule(services);
        CommunicationsServiceRegistration.AddCommunicationsServices(services);
        CommunicationsStorageRegistration.AddCommunicationsStorage(services, connection, MongoFixture.NewDatabase("comms"));
        CommunicationsAgentToolRegistration.AddCommunicationsAgentTools(services);
        CommunicationsAdapterRegistration.AddInvoiceDeliveryOverCommunications(services);
        var provider = services.BuildServiceProvider();
        await ModuleBoot.RunAsync(provider.GetServices<IModuleBoot>().ToList(), null);
        if (!bootOnly) await ChannelScaffold.EnsureChannelAsync(provider.GetRequiredService<IChannelStore>(), seed ?? Relay());
        return provider;
    }

    /// <summary>A unique address on the local mailbox (postfix's `+` delimiter delivers it to comms).</summary>
    public static string Address(string token) => $"comms+{token}@localhost";

    public static string Token() => "t" + Guid.NewGuid().ToString("n")[..10];

    /// <summary>The first message in the local mailbox whose subject holds <paramref name="token"/>, waiting for delivery.</summary>
    public static async Task<MimeMessage> ArrivedAsync(string token)
    {
        for (var i = 0; i < 60; i++)
        {
            using var imap = new ImapClient();
            await imap.ConnectAsync("127.0.0.1", 143, SecureSocketOptions.None);
            await imap.AuthenticateAsync(Mailbox, MailboxPassword);
            await imap.Inbox.OpenAsync(FolderAccess.ReadOnly);
            var found = await imap.Inbox.SearchAsync(SearchQuery.SubjectContains(token));
            if (found.Count > 0) return await imap.Inbox.GetMessageAsync(found[0]);
            await imap.DisconnectAsync(true);
            await Task.Delay(500);
        }
        throw new TimeoutException($"No mail with '{token}' arrived in {Mailbox}.");
    }

    /// <summary>A port nothing listens on.</summary>
    public static int ClosedPort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A host secret store that keeps values in memory, as ISecretStore lets a host supply.</summary>
    public sealed class MemorySecrets : ISecretStore
    {
        private readonly Dictionary<string, string> _values = new();

        public Task<string?> ResolveAsync(SecretRef reference, CancellationToken ct = default) =>
            Task.FromResult(reference.Key is { } key ? _values.GetValueOrDefault(key) : null);

        public Task<SecretRef> StoreAsync(string ownerId, string value, CancellationToken ct = default)
        {
            _values[ownerId] = value;
            return Task.FromResult(new SecretRef(ownerId));
        }
    }
}
