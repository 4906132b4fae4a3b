using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Drayage;

public static class DrayageMapTilesRegistration
{
    /// <summary>
    /// The aerial backdrop: USGS imagery, fetched through <paramref name="http"/>
    /// and kept under <paramref name="dataDirectory"/>.
    /// </summary>
    public static IServiceCollection AddDrayageAerials(
        this IServiceCollection services,
        HttpClient http,
        string dataDirectory)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(http);
        // The tile source is built now, at registration time, so it exists even if nothing ever
        // resolves it. TryAdd keeps any tile source registered earlier.
        services.TryAddSingleton(DrayageMapTiles.Usgs(http, dataDirectory));
        return services;
    }
}
