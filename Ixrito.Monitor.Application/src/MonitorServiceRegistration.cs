using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixrito.Monitor.Application;

/// <summary>
/// Registers the monitoring use cases. Called from the web project's composition root - there is no
/// convention-based self-registration.
/// </summary>
public static class MonitorServiceRegistration
{
    /// <param name="services">The service collection.</param>
    /// <returns>The same collection, for chaining.</returns>
    public static IServiceCollection AddMonitorServices(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // The module takes its clock as a dependency rather than a wall-clock read, so a test can move it.
        services.TryAddSingleton(TimeProvider.System);

        // Identity is resolved with GetService, so an install without an IOperatorIdentity still
        // gets a working FaultService, stamping with no operator.
        services.TryAddSingleton(sp => new FaultService(
            sp.GetRequiredService<IFaultStore>(),
            sp.GetService<Ixrito.Application.IOperatorIdentity>(),
            sp.GetRequiredService<TimeProvider>()));

        // The alert evaluator takes its sink, history and threshold settings optionally: whatever the host
        // registered is used.
        services.TryAddSingleton(sp => new AlertEvaluator(
            sp.GetRequiredService<IFaultStore>(),
            sp.GetService<IAlertSink>(),
            sp.GetService<IAlertHistory>(),
            sp.GetRequiredService<TimeProvider>(),
            sp.GetService<AlertThreshold>(),
            sp.GetService<IAlertThresholdStore>()));

        return services;
    }
}
