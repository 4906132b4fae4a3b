using Microsoft.Extensions.DependencyInjection;
namespace Ixrito.Persistence;

using Ixrito.Application;
/// <summary>Registers the reference tier: the copy, its boot step, and the database selection it reports.</summary>
public static class ReferenceTierRegistration
{
    /// <summary>Registers the reference tier over <paramref name="connectionString"/>, optionally copying <paramref name="collections"/> from the master.</summary>
    /// <param name="collections">
    /// The collections the copy takes; null takes every geography_*/equipment_* collection the master
    /// holds.
    /// </param>
    public static IServiceCollection AddReferenceTier(this IServiceCollection services, string connectionString, IReadOnlyCollection<string>? collections = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        var master = DocumentDatabaseName.ResolveReferenceMaster();
        var target = DocumentDatabaseName.ResolveReference();
        // One copier instance, shared by the boot step through the container.
        services.AddSingleton<IReferenceTier>(new MongoReferenceTier(connectionString));
        // Master and target are resolved once at registration, not on each boot.
        services.AddSingleton<IModuleBoot>(sp => new ReferenceTierBoot(sp.GetRequiredService<IReferenceTier>(), master, target, collections));

        // The variable being set means PerModule. Otherwise the result is Default when target
        // equals master, and Product when they differ.
        var source = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IXRITO_REFERENCE_DATABASE"))
            ? target == master
                ? DatabaseNameSource.Default
                : DatabaseNameSource.Product
            : DatabaseNameSource.PerModule;
        services.AddDatabaseSelection(new DatabaseSelection(ReferenceTierBoot.ModuleKey, target, source));
        return services;
    }
}
