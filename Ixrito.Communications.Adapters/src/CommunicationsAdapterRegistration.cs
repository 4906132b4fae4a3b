using Ixrito.Accounting.Application.Documents;
using Ixrito.Communications.Application.Hosting;
using Ixrito.DataFactory.Application.Alerts;
using Ixrito.Monitor.Application;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Ixrito.Communications.Adapters;

/// <summary>
/// Registrations for the in-process adapters that file Communications messages.
/// </summary>
/// <remarks>
/// <para>
/// One entry point per adapter. These are independent, additive registrations — nothing one of them
/// registers is something another needs.
/// </para>
/// </remarks>
public static class CommunicationsAdapterRegistration
{
    /// <summary>
    /// Registers an <see cref="IInvoiceDelivery"/> that files each emailed invoice as an outgoing
    /// message.
    /// </summary>
    /// <param name="services">Target collection.</param>
    /// <returns>The same collection for chaining.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> is null.</exception>
    public static IServiceCollection AddInvoiceDeliveryOverCommunications(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd leaves any IInvoiceDelivery registered earlier in place. The lambda is static
        // because it captures nothing.
        services.TryAddSingleton<IInvoiceDelivery>(
            static sp => new InvoiceDeliveryOverCommunications(
                sp.GetRequiredService<IMessageDispatcher>()));

        return services;
    }

    /// <summary>
    /// Registers an <see cref="IAlertSink"/> that files fault alerts as outgoing messages.
    /// </summary>
    /// <param name="services">Target collection.</param>
    /// <param name="operationsAddress">Where the alert is sent. Required.</param>
    /// <returns>The same collection for chaining.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="operationsAddress"/> is null, empty or blank.</exception>
    public static IServiceCollection AddAlertSinkOverCommunications(
        this IServiceCollection services,
        string operationsAddress)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Validated at registration, so a blank address fails at startup rather than at the first
        // alert.
        ArgumentException.ThrowIfNullOrWhiteSpace(operationsAddress);

        // The address is captured in the factory. Under TryAdd, a second call with a different
        // address is ignored and the first one stays.
        services.TryAddSingleton<IAlertSink>(
            sp => new AlertSinkOverCommunications(
                sp.GetRequiredService<IMessageDispatcher>(),
                operationsAddress));

        return services;
    }

    /// <summary>
    /// Registers an <see cref="IAlertDelivery"/> that chases a parked job by filing a message to
    /// on-call.
    /// </summary>
    /// <param name="services">Target collection.</param>
    /// <param name="operationsAddress">Where the alert is sent. Required.</param>
    /// <returns>The same collection for chaining.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="operationsAddress"/> is null, empty or blank.</exception>
    public static IServiceCollection AddAlertDeliveryOverCommunications(
        this IServiceCollection services,
        string operationsAddress)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(operationsAddress);

        // GetService, not GetRequiredService: without logging registered, the adapter gets null
        // and its swallowed failures go unlogged.
        services.TryAddSingleton<IAlertDelivery>(
            sp => new AlertDeliveryOverCommunications(
                sp.GetRequiredService<IMessageDispatcher>(),
                operationsAddress,
                sp.GetService<ILogger<AlertDeliveryOverCommunications>>()));

        return services;
    }

    /// <summary>
    /// Registers all in-process adapters — the invoice delivery and the fault and parked-run alert
    /// sinks — in one call.
    /// </summary>
    /// <param name="services">Target collection.</param>
    /// <param name="options">Carries the operations address the two sinks file to.</param>
    /// <returns>The same collection for chaining.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="services"/> or <paramref name="options"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="options"/> carries a null, empty or blank operations address.</exception>
    public static IServiceCollection AddCommunicationsAdapters(
        this IServiceCollection services,
        CommunicationsAdapterOptions options)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(options);

        // The address is checked inside the second call, so an invalid address throws after the
        // invoice delivery is already registered.
        return services
            .AddInvoiceDeliveryOverCommunications()
            .AddAlertSinkOverCommunications(options.OperationsAddress)
            .AddAlertDeliveryOverCommunications(options.OperationsAddress);
    }
}
