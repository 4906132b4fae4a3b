using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Pricing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Accounting.Application;

/// <summary>
/// The accounting services other modules resolve over the registered <see cref="IBook"/>.
/// TryAdd throughout, so the module's registration and the host's may both call it.
/// </summary>
public static class AccountingServiceRegistration
{
    public static IServiceCollection AddAccountingServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddSingleton<OrganizationService>();
        services.TryAddSingleton<ContactService>();
        services.TryAddSingleton<ChargeCodeService>();
        // The delivery and the clock are taken when registered; without them the service
        // refuses every send and reads the system clock.
        services.TryAddSingleton<InvoiceService>();
        return services;
    }
}
