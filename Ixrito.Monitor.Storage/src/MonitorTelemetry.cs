namespace Ixrito.Monitor.Storage;

using Ixrito.Monitor.Application;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Resources;

/// <summary>
/// Puts a host's faults into the monitor's store, through the ordinary logging seam (ADR 0015).
/// </summary>
/// <remarks>
/// <para>
/// A host creates a logger the usual way — <c>LoggerFactory.Create</c> and then
/// <c>CreateLogger&lt;T&gt;()</c> — except the factory carries one more provider, the monitor's
/// exporter. Everything a library writes through a logger it was handed lands in the store under
/// that library's module, because the category name is the library's own.
/// </para>
/// <para>
/// The library needs no reference to this project — the provider is a host's decision.
/// </para>
/// </remarks>
public static class MonitorTelemetry
{
    /// <summary>
    /// A logger factory whose records are exported to <paramref name="store"/>.
    /// </summary>
    /// <param name="store">Where the faults are written.</param>
    /// <param name="app">The host: <c>"ops"</c>, …</param>
    /// <param name="version">The host's version, when known.</param>
    /// <param name="minimumLevel">The least a record may be and still be a fault. Warning, by default.</param>
    /// <param name="time">The <see cref="TimeProvider"/> faults are stamped from. System clock when <see langword="null"/>.</param>
    /// <param name="captureFailed">
    /// Called with a record's failure, once, and only if it could not be written — the store being
    /// unreachable is a "should not" event and must not crash the export — and never for a record
    /// that simply was not a fault. <see langword="null"/> to report nothing.
    /// </param>
    public static ILoggerFactory Capture(
        IFaultStore store,
        string app,
        string? version = null,
        LogLevel minimumLevel = LogLevel.Warning,
        TimeProvider? time = null,
        Action<Exception>? captureFailed = null) =>
        LoggerFactory.Create(builder => builder
            .SetMinimumLevel(minimumLevel)
            .AddOpenTelemetry(options =>
            {
                // The formatted message becomes a fault's statement when the record has no
                // exception.
                options.IncludeFormattedMessage = true;
                options.IncludeScopes = true;
                // These resource attributes are the only source of app and version the exporter
                // reads; a fault without them is recorded under "unknown".
                options.SetResourceBuilder(Describe(app, version));
                // The factory owns this processor, so disposing the factory flushes the batch and
                // drops the exporter. Records still reach the exporter only after the batch's
                // delay, not at once.
                options.AddProcessor(new BatchLogRecordExportProcessor(
                    new MonitorLogExporter(store, minimumLevel, time, captureFailed)));
            }));

    /// <summary>The resource attributes that name a fault's app and version (ADR 0015).</summary>
    public static ResourceBuilder Describe(string app, string? version = null) =>
        ResourceBuilder.CreateDefault().AddService(app, serviceVersion: version);
}
