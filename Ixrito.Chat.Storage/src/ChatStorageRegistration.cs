using Ixrito.Application;
using Ixrito.Chat.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixrito.Persistence;

namespace Ixrito.Chat.Storage;

/// <summary>
/// What turns Chat's wire records into something that outlives the process — a DocumentDB-backed
/// <see cref="IChatRemote"/>.
///
/// <para>The wiring is dependency inversion: Chat's <see cref="IChatRemote"/> is the <em>port</em>;
/// <see cref="MongoChatRemote"/> is an <em>adapter</em>; composition supplies the adapter to the port.</para>
/// </summary>
public static class ChatStorageRegistration
{
    /// <summary>The naming seam's module key for Chat.</summary>
    public const string Module = "chat";

    /// <summary>
    /// Registers each of <paramref name="seedAgents"/> as a singleton for Chat's boot to seed.
    /// A deployment that registers none never seeds Chat's catalogue.
    /// </summary>
    public static IServiceCollection AddChatStorage(
        this IServiceCollection services, params ChatSeedAgent[] seedAgents)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(seedAgents);

        // Each seed is its own singleton; ChatBoot receives them all through
        // IEnumerable<ChatSeedAgent>.
        foreach (var seed in seedAgents)
            services.AddSingleton(seed);

        // TryAdd keeps any IChatRemote or IStorageProbe registered earlier, so these are only
        // defaults.
        services.TryAddSingleton<IChatRemote>(_ => new MongoChatRemote());
        services.TryAddSingleton<IStorageProbe, DocumentStorageProbe>();

        // Chat's database is always named. See `Selection`.
        services.AddDatabaseSelection(Selection());

        // TryAddEnumerable drops a second identical ChatBoot registration, so repeated calls still
        // boot Chat once.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IModuleBoot, ChatBoot>());

        return services;
    }

    /// <summary>
    /// Chat's storage selection: the module's own environment variable wins, then a per-product
    /// name, else a derived one.
    /// </summary>
    internal static DatabaseSelection Selection()
    {
        // An empty variable counts as unset and falls through to the per-product or derived
        // source.
        var named = Environment.GetEnvironmentVariable(
            DocumentDatabaseName.EnvVarFor(Module)) is { Length: > 0 };

        // The fallback is always the unbundled name; source only records which rule chose the
        // name: environment variable, then product, else derived.
        return new DatabaseSelection(
            Module,
            Name: DocumentDatabaseName.ResolveUnbundled(Module),
            Source: named
                ? DatabaseNameSource.EnvironmentVariable
                : DocumentDatabaseName.Product() is not null
                    ? DatabaseNameSource.PerProduct
                    : DatabaseNameSource.Derived).WithNaming();
    }
}
