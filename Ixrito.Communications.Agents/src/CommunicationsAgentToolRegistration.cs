namespace Ixrito.Communications.Agents;

using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Communications.Application.Dashboard;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

/// <summary>Registers the Communications module's local-agent toolset.</summary>
/// <remarks>For application composition.</remarks>
public static class CommunicationsAgentToolRegistration
{
    /// <summary>Registers the Communications toolset.</summary>
    ///
    /// <param name="services">The container being built.</param>
    ///
    /// <returns>The container, for chaining.</returns>
    ///
    /// <exception cref="ArgumentNullException"><paramref name="services"/> is null.</exception>
    public static IServiceCollection AddCommunicationsAgentTools(this IServiceCollection services)
    {
        // Fails early so a null container is reported here rather than inside the registration
        // call.
        ArgumentNullException.ThrowIfNull(services);

        // TryAddEnumerable skips an identical registration, so calling this twice still yields one
        // Communications source among the other modules' sources. The factory resolves
        // dependencies on first use, so a missing store, overview or dispatcher fails then, not
        // now.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAgentToolSource, CommunicationsToolset>(
            sp => new CommunicationsToolset(
                sp.GetRequiredService<IMessageStore>(),
                sp.GetRequiredService<OverviewService>(),
                sp.GetRequiredService<IMessageDispatcher>())));
        // Returned for chaining further registrations.
        return services;
    }
}
