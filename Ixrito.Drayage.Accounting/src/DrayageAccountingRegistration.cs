/*
 * Points the drayage application's directory, registrar and invoice ports at adapters over
 * accounting services taken from the container. One shared organizations adapter serves both the
 * organization directory and the registrar. Each port registration replaces any earlier one of
 * that type, so calling this after the defaults are registered lets these adapters win.
 */
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Parties;
using Ixrito.Accounting.Application.Pricing;
using Ixrito.Drayage.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Drayage.Accounting;

/// <summary>Bridges the accounting-caliber services to the drayage app's ports.</summary>
public static class DrayageAccountingRegistration
{
    public static IServiceCollection AddDrayageAccounting(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd keeps any existing registration, so calling this twice adds no second adapter.
        services.TryAddSingleton(sp => new AccountingOrganizations(
            sp.GetRequiredService<OrganizationService>()));

        // Resolving the concrete singleton makes both organization interfaces share one instance.
        services.Replace(ServiceDescriptor.Singleton<IOrganizationDirectory>(sp =>
            sp.GetRequiredService<AccountingOrganizations>()));
        services.Replace(ServiceDescriptor.Singleton<IOrganizationRegistrar>(sp =>
            sp.GetRequiredService<AccountingOrganizations>()));
        services.Replace(ServiceDescriptor.Singleton<IContactDirectory>(sp =>
            new AccountingContacts(sp.GetRequiredService<ContactService>())));
        services.Replace(ServiceDescriptor.Singleton<ISiteDirectory>(sp =>
            new AccountingSites(sp.GetRequiredService<OrganizationService>())));
        services.Replace(ServiceDescriptor.Singleton<IChargeCodeDirectory>(sp =>
            new AccountingChargeCodes(sp.GetRequiredService<ChargeCodeService>())));
        services.Replace(ServiceDescriptor.Singleton<IInvoiceRaiser>(sp =>
            new AccountingInvoiceRaiser(sp.GetRequiredService<InvoiceService>())));

        // Returning the same collection lets callers chain further registrations.
        return services;
    }
}
