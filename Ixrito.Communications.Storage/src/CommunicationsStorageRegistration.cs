using Ixrito.Application;
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;
using Ixrito.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Communications.Storage;

/// <summary>
/// Registers the communications stores over MongoDB, the SMTP transport and mailbox poller, and
/// the module boot.
/// </summary>
/// <remarks>
/// Registration is <c>TryAdd</c>, so an embedder may register its own implementations first.
/// </remarks>
public static class CommunicationsStorageRegistration
{
    /// <summary>The module's name, under which its database is selected.</summary>
    public const string Module = "communications";

    /// <summary>
    /// Registers the stores on <paramref name="connectionString"/>, in <paramref name="database"/>
    /// or, when null or empty, the database the module's selection names; the SMTP transport
    /// (<see cref="AddCommunicationsSmtp"/>); and the boot that ensures the indexes and seeds the
    /// SMTP channel from <paramref name="boot"/> (default <see cref="CommunicationsBootOptions.FromEnvironment"/>).
    /// </summary>
    public static IServiceCollection AddCommunicationsStorage(this IServiceCollection services,
        string connectionString, string? database = null, CommunicationsBootOptions? boot = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        DatabaseSelection selection = database is { Length: > 0 }
            ? new DatabaseSelection(Module, database, DatabaseNameSource.CallerOverride)
            : DatabaseSelection.For(Module);
        services.AddDatabaseSelection(selection);

        // One client and database handle shared by the four stores.
        services.TryAddSingleton(_ => new CommunicationsDatabase(connectionString, selection.Name));
        services.TryAddSingleton<IMessageStore>(sp => new MongoMessageStore(sp.GetRequiredService<CommunicationsDatabase>()));
        services.TryAddSingleton<IChannelStore>(sp => new MongoChannelStore(sp.GetRequiredService<CommunicationsDatabase>()));
        services.TryAddSingleton<ISettingsStore>(sp => new MongoSettingsStore(sp.GetRequiredService<CommunicationsDatabase>()));
        services.TryAddSingleton<IReplyStore>(sp => new MongoReplyStore(sp.GetRequiredService<CommunicationsDatabase>()));

        services.AddCommunicationsSmtp();

        services.TryAddEnumerable(ServiceDescriptor.Singleton<IModuleBoot>(
            new CommunicationsBoot(connectionString, selection.Name, boot ?? CommunicationsBootOptions.FromEnvironment())));

        return services;
    }

    /// <summary>
    /// Registers the MailKit transport (SMTP out) and mailbox poller (IMAP or POP3 in), both
    /// resolving credentials through the host's <see cref="ISecretStore"/>.
    /// </summary>
    public static IServiceCollection AddCommunicationsSmtp(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<IMessageTransport>(sp => new SmtpTransport(Secrets(sp)));
        services.TryAddSingleton<IMailboxPoller>(sp => new MailboxPoller(Secrets(sp)));
        return services;
    }

    private static ISecretStore Secrets(IServiceProvider sp) => sp.GetService<ISecretStore>() ?? new NoSecretStore();
}
