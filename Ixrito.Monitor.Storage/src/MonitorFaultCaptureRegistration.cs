namespace Ixrito.Monitor.Storage;

using Ixrito.Monitor.Application;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Resources;

/// <summary>
/// Services registration for capturing a host's own faults in the monitor's store (ADR 0015), and
/// for the fault seam.
/// </summary>
/// <remarks>
/// <para>
/// Two registrations, because the host has two ways to say something. <c>AddMonitorFaultCapture</c>
/// puts a logger factory in the container whose logger exports to the store.
/// <c>AddMonitorFaultExporter</c> goes the other way: it exports the logging the host was already
/// doing, so <c>_logger.LogError</c> in a feature controller is recorded without that controller
/// knowing monitoring exists.
/// </para>
/// <para>
/// Neither registers the store itself — both resolve an <see cref="IFaultStore"/> from the
/// container.
/// </para>
/// </remarks>
public static class MonitorFaultCaptureRegistration
{
    /// <param name="services">The host's service collection.</param>
    extension(IServiceCollection services)
    {
        /// <summary>
        /// Registers an <see cref="ILoggerFactory"/> whose records are exported to the monitor's store
        /// under <paramref name="app"/>, and an <see cref="IFaultReporter"/> that writes through it.
        /// </summary>
        /// <param name="app">The host, to name on every fault record.</param>
        /// <param name="version">The host's version, when known.</param>
        /// <param name="onCaptureFailed">
        /// Called with a record's failure, once, and only if it could not be written. Must not throw.
        /// </param>
        /// <returns>The service collection, for chaining.</returns>
        public IServiceCollection AddMonitorFaultCapture(
            string app,
            string? version = null,
            Action<Exception>? onCaptureFailed = null)
        {
            // Both checks run at registration, before any factory delegate exists, so a missing
            // app name fails at startup rather than on the first resolve.
            ArgumentNullException.ThrowIfNull(services);
            ArgumentException.ThrowIfNullOrWhiteSpace(app);
            // The default reporter goes to Trace, not to a logger, so a write failure cannot
            // re-enter the logging pipeline it came from.
            onCaptureFailed ??= error => System.Diagnostics.Trace.TraceWarning(
                "{0}: a fault could not be written to Monitor: {1}", app, error.Message);

            // TryAdd leaves an ILoggerFactory registered earlier in place; in that case faults are
            // not captured through this factory, and the reporter below writes through the earlier
            // one.
            services.TryAddSingleton<ILoggerFactory>(s =>
                MonitorTelemetry.Capture(
                    s.GetRequiredService<IFaultStore>(), app, version,
                    captureFailed: onCaptureFailed));

            // The reporter resolves the container's ILoggerFactory, so it writes through whichever
            // factory won the registration above.
            services.TryAddSingleton<IFaultReporter>(s =>
                new FaultReporter(s.GetRequiredService<ILoggerFactory>()));

            return services;
        }
    }

    /// <param name="logging">The host's logging builder.</param>
    extension(ILoggingBuilder logging)
    {
        /// <summary>
        /// Adds a logging provider that exports the logging the host was already doing into the
        /// monitor's store, and a <see cref="IFaultReporter"/> to write through it.
        /// </summary>
        /// <remarks>
        /// Use this rather than <c>AddMonitorFaultCapture</c> when the host is already
        /// constructed with its own logger — an ASP.NET Core host is, and threading a capturing
        /// <see cref="ILoggerFactory"/> through it would mean reconstructing it.
        /// </remarks>
        /// <returns>The logging builder, for chaining.</returns>
        public ILoggingBuilder AddMonitorFaultExporter(
            string app,
            string? version = null,
            Action<Exception>? onCaptureFailed = null)
        {
            // Same argument checks as AddMonitorFaultCapture, so both entry points fail the same
            // way on a blank app name.
            ArgumentNullException.ThrowIfNull(logging);
            ArgumentException.ThrowIfNullOrWhiteSpace(app);
            onCaptureFailed ??= error => System.Diagnostics.Trace.TraceWarning(
                "{0}: a fault could not be written to Monitor: {1}", app, error.Message);

            logging.AddOpenTelemetry(options =>
            {
                // The formatted message is what the exporter uses as a fault's statement when the
                // record has no exception; without it a record falls back to its body template.
                options.IncludeFormattedMessage = true;
                options.IncludeScopes = true;
                // The exporter reads service.name and service.version from this resource; without
                // it every fault is recorded under "unknown".
                options.SetResourceBuilder(OpenTelemetry.Resources.ResourceBuilder
                    .CreateDefault()
                    .AddService(app, serviceVersion: version));
                // The store is resolved from the provider when the processor is built, not now, so
                // IFaultStore may be registered after this call; if it is never registered,
                // resolution throws then.
                options.AddProcessor(sp => new OpenTelemetry.BatchLogRecordExportProcessor(
                    new MonitorLogExporter(
                        sp.GetRequiredService<IFaultStore>(),
                        captureFailed: onCaptureFailed)));
            });

            // This reporter resolves the host's ILoggerFactory, which now carries the exporter, so
            // reports reach the store with no second factory.
            logging.Services.TryAddSingleton<IFaultReporter>(s =>
                new FaultReporter(s.GetRequiredService<ILoggerFactory>()));

            return logging;
        }
    }
}
