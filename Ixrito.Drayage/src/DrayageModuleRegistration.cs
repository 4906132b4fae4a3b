using Ixrito.Drayage.Application;
using Ixrito.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Drayage;

/// <summary>
/// What the drayage module announces to the host at startup: its services, and its
/// module object.
/// </summary>
public static class DrayageModuleRegistration
{
    /// <summary>
    /// Registers the drayage services, module, settings contributor and fallback party editors and
    /// ledger. Each step is a TryAdd, so a second call adds nothing.
    /// </summary>
    public static IServiceCollection AddDrayageModule(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddDrayageServices();
        // TryAdd: the module is registered once, however often this runs.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedModule, DrayageHostedModule>());
        // Resolves the concrete module from the same IHostedModule singleton, so both lookups
        // yield one instance. Single throws if the enumerable holds no DrayageHostedModule.
        services.TryAddSingleton(sp => sp.GetServices<IHostedModule>().OfType<DrayageHostedModule>().Single());
        // The module contributes its settings to the settings schema. Idempotent (TryAdd).
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<ISettingsContributor, DrayageSettings>());
        // A fallback only: a party-editors registration made earlier wins over this one.
        services.TryAddSingleton<IPartyEditors>(NoPartyEditors.Instance);
        services.TryAddSingleton<IPostingLedger>(
            sp => new SettingsPostingLedger(sp.GetService<SettingsStore>()));
        return services;
    }
}

/// <summary>The posting ledger, read from the general-settings store.</summary>
public sealed class SettingsPostingLedger(SettingsStore? store) : IPostingLedger
{
    /// <summary>
    /// Null when no store is registered or when the stored value is not a string.
    /// </summary>
    public string? Name => store?.Get(DrayageSettings.PostingLedger, (string?)null) as string;
}
