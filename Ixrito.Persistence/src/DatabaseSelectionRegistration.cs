using Microsoft.Extensions.DependencyInjection;

namespace Ixrito.Persistence;

/// <summary>Puts a module's <see cref="DatabaseSelection"/> in the container, where the host's install record and the start log read it.</summary>
public static class DatabaseSelectionRegistration
{
    public static IServiceCollection AddDatabaseSelection(this IServiceCollection services, DatabaseSelection selection)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(selection);
        services.AddSingleton(selection);
        return services;
    }
}
