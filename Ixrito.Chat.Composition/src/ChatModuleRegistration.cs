using Ixrito.Chat.Agents;
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Chat.Application;
using Ixrito.Chat.OpenAI;
using Ixrito.Chat.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Chat.Composition;

/// <summary>Registers the chat as an ordinary module.</summary>
public static class ChatModuleRegistration
{
    public static IServiceCollection AddChatModule(this IServiceCollection services, ChatAppOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);
        // TryAdd keeps a ChatAppOptions already in the container, so a caller that registered its
        // own wins over the argument here.
        services.TryAddSingleton(options);
        services.AddChatCore();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedModule, ChatHostedModule>());
        // The chat module is also reachable as its concrete type, and this resolves to the same
        // instance the enumerable registration creates rather than a second one; Single throws if
        // that entry is missing or doubled.
        services.TryAddSingleton(sp => sp.GetServices<IHostedModule>().OfType<ChatHostedModule>().Single());
        return services;
    }

    /// <summary>The chat's backend and application services, shared with the split-process host.</summary>
    internal static IServiceCollection AddChatCore(this IServiceCollection services)
    {
        services.TryAddSingleton<IChatStore>(sp => new LocalChatCache(
            Path.Combine(ChatAppOptions.ChatDirFor(sp.GetRequiredService<ChatAppOptions>().DataDir), "cache")));
        services.TryAddSingleton(sp =>
        {
            var remote = sp.GetService<IChatRemote>();
            return new ChatRemoteSync(
                sp.GetRequiredService<IChatStore>(),
                sp.GetRequiredService<ChatAppOptions>().RemoteEnabled,
                remote is null ? null : remote.OpenStore,
                Console.WriteLine);
        });
        services.TryAddSingleton<ISparkSync>(sp => new SparkSync(sp.GetRequiredService<ChatRemoteSync>()));
        services.TryAddSingleton(sp =>
        {
            // Capabilities register a source each, so a device builds an assembly with exactly
            // the tools it asked for.
            var sources = new List<IAgentToolSource>();
            // Every registered IAgentToolSource joins the assembly, so a device exposes only the
            // tools it registered; with no sources the assembly is empty.
            sources.AddRange(sp.GetServices<IAgentToolSource>());

            return new AgentToolAssembly(sources.AsReadOnly());
        });
        // The catalog is the same singleton as the assembly, not a second build over the sources.
        services.TryAddSingleton<IAgentToolCatalog>(sp => sp.GetRequiredService<AgentToolAssembly>());
        // The chat's model clients talk to OpenAI-compatible servers.
        services.TryAddSingleton<IModelClientFactory, OpenAiModelClientFactory>();
        services.TryAddSingleton<IModelProbe>(
            sp => new ClientModelProbe(sp.GetService<IModelClientFactory>()));
        return services.AddChatServices(); // Application services pull shared services from the container
    }
}
