/*
 * Registers the accounting toolset as one agent tool source among possibly several, building it
 * from the container's book and clock.
 */
using Ixrito.Chat.Agents.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Accounting.Agents;

public static class AccountingAgentToolRegistration
{
    public static IServiceCollection AddAccountingAgentTools(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Added only when no clock is registered yet, so a host-supplied TimeProvider takes
        // precedence.
        services.TryAddSingleton(TimeProvider.System);

        services.TryAddEnumerable(ServiceDescriptor.Singleton<IAgentToolSource, AccountingToolset>(sp =>
            new AccountingToolset(
                () => sp.GetRequiredService<Ixrito.Accounting.Application.IBook>(),
                sp.GetRequiredService<TimeProvider>())));

        return services;
    }
}
