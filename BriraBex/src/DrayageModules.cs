using System.Collections.Immutable;
using System.Net.Http;
using Ixrito.Accounting;
using Ixrito.Accounting.Agents;
using Ixrito.Accounting.Application;
using Ixrito.Accounting.Application.Hosting;
using Ixrito.Accounting.Storage;
using Ixrito.Administration;
using Ixrito.Administration.Application;
using Ixrito.Administration.Storage;
using Ixrito.Chat.Agents;
using Ixrito.Chat.Composition;
using Ixrito.Chat.Application;
using Ixrito.Chat.Storage;
using Ixrito.Communications;
using Ixrito.Communications.Adapters;
using Ixrito.Communications.Application;
using Ixrito.Communications.Agents;
using Ixrito.Communications.Storage;
using Ixrito.DataFactory;
using Ixrito.DataFactory.Agents;
using Ixrito.DataFactory.Application;
using Ixrito.DataFactory.Storage;
using Ixrito.Drayage;
using Ixrito.Drayage.Accounting;
using Ixrito.Drayage.Application;
using Ixrito.Drayage.Storage;
using Ixrito.Identity;
using Ixrito.Monitor;
using Ixrito.Monitor.Agents;
using Ixrito.Monitor.Application;
using Ixrito.Monitor.Storage;
using Ixrito.Persistence;
using BriraBex.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace BriraBex;

/// <summary>
/// Drayage's hosted module registrations: each the domain's own registration
/// plus whatever the host adds to specialize the module for this slot's domain.
/// </summary>
public static class DrayageModules
{
    // The accounting configuration's default seed: the freight-standard chart
    // and payment terms.
    public const string AccountingSeed = "freight-standard";

    /// <summary>The drayage collections the reference tier holds, for a relay host's
    /// identity check.</summary>
    public static IReadOnlyList<string> ReferenceCollections => DrayageStorageRegistration.ReferenceCollections;

    /// <summary>
    /// The same composition instance as HeadlessModules.Communications, not a copy.
    /// </summary>
    public static readonly ModuleComposition CommunicationsHeadless = HeadlessModules.Communications;

    public static readonly ModuleComposition MonitorStorageHeadless = HeadlessModules.MonitorStorage;

    // The one HTTP client the aerial map tiles are fetched over.
    private static readonly HttpClient MapTilesHttp = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static readonly ModuleComposition Drayage =
        new("drayage", (services, context) =>
        {
            // The drayage domain module: the drayage menus and routes, the
            // drayage route tools, the reference data's agent tools.
            DrayageModuleRegistration.AddDrayageModule(services);
            // The aerial map tiles, cached under the data folder. TryAdd keeps a tile
            // source someone registered earlier instead of adding a second one.
            DrayageMapTilesRegistration.AddDrayageAerials(services, MapTilesHttp, context.Options.DataDir);
            // The domain's accounting integration.
            DrayageAccountingRegistration.AddDrayageAccounting(services);

            // A host with an installation connection or `host.dataApiUrl`
            // configured relays instead of opening the store itself.
            if (DrayageDataApi.TryAddClient(services, context))
            {
                // A relay host registers no local drayage storage and no reference tier; the
                // client takes their place.
                return;
            }

            var storage = context.StorageFor("drayage");
            DrayageStorageRegistration.AddDrayageStorage(services, storage.Connection, storage.Database);

            // The reference tier over the drayage reference collections.
            ReferenceTierRegistration.AddReferenceTier(services, storage.Connection, ReferenceCollections);
        });

    // The accounting module: the host services, the shell navigator, the
    // services, storage, invoice delivery, and agent tools.
    public static readonly ModuleComposition Accounting =
        new("accounting", (services, context) =>
        {
            // Resolves to the one DrayageHostServices singleton, so accounting's toolbar
            // operations are the host's.
            services.AddSingleton<IAccountingHostServices>(sp => sp.GetRequiredService<DrayageHostServices>());
            // A factory, because each accounting shell gets its own navigator.
            services.AddSingleton<Func<AccountingShell, IAccountingNavigator>>(_ =>
                shell => new AccountingShellNavigator(shell));
            AccountingModuleRegistration.AddAccountingModule(services);

            // The Accounting module's reusable services.
            AccountingServiceRegistration.AddAccountingServices(services);

            var storage = context.StorageFor("accounting");
            AccountingStorageRegistration.AddAccountingStorage(services, storage.Connection, storage.Database,
                DrayageModules.AccountingSeed);

            // The delivery adapter: invoice artifacts reach
            // customers through the host's communications module.
            CommunicationsAdapterRegistration.AddInvoiceDeliveryOverCommunications(services);

            // Agent tools exposed to the chat assistant.
            AccountingAgentToolRegistration.AddAccountingAgentTools(services);

            // Drayage's organizations and contacts open in Accounting's own editors, in place of
            // the drayage module's fallback that refuses every open.
            services.Replace(ServiceDescriptor.Singleton<IPartyEditors, AccountingPartyEditors>());
        });

    // The drayage domain's chat assistant, working over the accounting
    // module's tools.
    public static readonly ChatSeedAgent ChatSeed = new(
        "drayage-assistant", "Drayage assistant",
        "Placeholder: these instructions are Jordan's to write (AB#3368).",
        ["accounting"]);

    public static readonly ModuleComposition Chat =
        new("chat", (services, context) =>
        {
            ChatModuleRegistration.AddChatModule(services,
                new ChatAppOptions(Array.Empty<string>(), context.Options.DataDir, context.Options.ReachesRemote));

            // Chat storage opens only where remote use is reachable.
            if (context.Options.ReachesRemote)
            {
                // Registers the drayage assistant as the chat store's only seed agent.
                ChatStorageRegistration.AddChatStorage(services, [ChatSeed]);
            }
        });

    // The Administration module over its own storage, reaching the platform
    // service through an installation connection or a signed-in profile.
    public static readonly ModuleComposition Administration =
        new("administration", (services, context) =>
        {
            AdministrationModuleRegistration.AddAdministrationModule(services, AdministrationEdition.Headless);

            // Environment memory over this host's profile-backed host settings.
            services.AddSingleton<IEnvironmentMemory>(new ProfileEnvironmentMemory(context.HostSettings));

            var storage = context.StorageFor("administration");
            AdministrationStorageRegistration.AddAdministrationStorage(services, storage.Connection, storage.Database);

            // A host whose create flow carried a published installation
            // connection signs in against it and reaches its platform service
            // through it.
            var connection = InstallConnectionStore.Read(context.Options);
            // Needs a non-empty ApiUrl that PlatformAddress accepts; otherwise the installation
            // connection is ignored here and the signin.json path is tried.
            if (connection?.ApiUrl is { Length: > 0 } installApi
                && HostSettingKeys.PlatformAddress(installApi) is { } installAddress)
            {
                var installSignIn = InstallSignIn.SessionFor(services, connection, context.Options);
                services.AddSingleton<ISignIn>(new MsalSignIn(installSignIn));
                AdministrationStorageRegistration.AddAdministrationPlatform(services,
                    _ => new HttpClient(
                        new BearerTokenHandler(installSignIn) { InnerHandler = new HttpClientHandler() })
                    {
                        BaseAddress = installAddress,
                    });
                // An installation connection wins: signin.json and administration.platformUrl are
                // not read.
                return;
            }

            // The home folder's signin.json: present, the host signs
            // in and reaches the platform service with a bearer token.
            var signIn = SignInProfile.Read(context.Options.DataDir);
            // An absent signin.json leaves ISignIn unregistered.
            if (signIn is not null)
            {
                services.AddUserSignIn(signIn);
                services.AddSingleton<ISignIn>(sp => new MsalSignIn(sp.GetRequiredService<MsalSignInSession>()));
            }

            // Without a sign-in profile the platform service is reached
            // unauthenticated.
            var platform = HostSettingKeys.PlatformAddress(context.HostSettings.Get("administration.platformUrl"));
            // An absent or unacceptable platformUrl registers no platform client at all, signed in
            // or not.
            if (platform is not null)
            {
                AdministrationStorageRegistration.AddAdministrationPlatform(services,
                    sp => signIn is null
                        ? new HttpClient { BaseAddress = platform }
                        : new HttpClient(
                            new BearerTokenHandler(sp.GetRequiredService<IAccessTokenSource>()) { InnerHandler = new HttpClientHandler() })
                          {
                              BaseAddress = platform,
                          });
            }
        });

    // The data-factory module over its own storage: the hosted reference
    // data content with its agent tools.
    public static readonly ModuleComposition DataFactory =
        new("datafactory", (services, context) =>
        {
            DataFactoryModuleRegistration.AddDataFactoryModule(services);
            DataFactoryServiceRegistration.AddDataFactoryServices(services);
            // The trigger scheduler is the host's to opt in to: it fires due triggers while this
            // composition runs, its fires claimed in the trigger store.
            Ixrito.DataFactory.Application.Triggers.TriggerSchedulerRegistration.AddDataFactoryScheduler(services);

            // The data-factory options over the host's data folder.
            services.AddSingleton(new DataFactoryAppOptions(context.Options.DataDir));

            var storage = context.StorageFor("datafactory");
            DataFactoryStorageRegistration.AddDataFactoryStorage(services, storage.Connection, storage.Database);

            // The data-factory agent tools.
            DataFactoryAgentToolRegistration.AddDataFactoryAgentTools(services);
        });

    // The monitoring module over its own storage.
    public static readonly ModuleComposition Monitor =
        new("monitor", (services, context) =>
        {
            MonitorModuleRegistration.AddMonitorModule(services);

            MonitorServiceRegistration.AddMonitorServices(services);

            var storage = context.StorageFor("monitor");
            MonitorStorageRegistration.AddMonitorStorage(services, storage.Connection, storage.Database);

            // Agent tools exposed to the chat assistant.
            MonitorAgentToolRegistration.AddMonitorAgentTools(services);
        });

    // The shared communications module, exposed to the assistant through its
    // agent tool providers.
    public static readonly ModuleComposition Communications =
        new("communications", (services, context) =>
        {
            CommunicationsModuleRegistration.AddCommunicationsModule(services);
            CommunicationsServiceRegistration.AddCommunicationsServices(services);
            // Storage is chosen by the shared headless helper, so the full and headless
            // communications modules open the same store.
            HeadlessModules.CommunicationsStorageFor(services, context);

            CommunicationsAgentToolRegistration.AddCommunicationsAgentTools(services);
        });
}
