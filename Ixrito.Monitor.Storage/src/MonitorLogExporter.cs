namespace Ixrito.Monitor.Storage;

using Ixrito.Monitor.Application;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using OpenTelemetry;
using OpenTelemetry.Logs;
using OpenTelemetry.Resources;

/// <summary>
/// Exports OpenTelemetry log records to the monitor's fault store (ADR 0015).
/// </summary>
/// <remarks>
/// <para>
/// This is what makes "send it to the monitor" and "send it to the console" the same instruction:
/// a host registers one logging provider, the provider hands every record here, and the exporter
/// writes the ones that are faults. There is no separate fault API for a host to call, so there is
/// no second way to be wrong about where a fault goes.
/// </para>
/// <para>
/// A record is recorded when its level is at least the exporter's minimum —
/// <see cref="LogLevel.Warning"/> by default. Information and Debug are what verbosity is for, and
/// recording them would bury the faults that matter under the traffic that does not — ASP.NET Core
/// logs every request at Information.
/// </para>
/// <para>
/// The exception, when there is one, is the record's cause: a host that logs
/// <c>_logger.LogError(exception, "…")</c> gets a fault carrying that exception's type, one
/// occurrence, and the frames that raised it. A record without one is recorded from its message.
/// </para>
/// <para>
/// Failures to write are not the host's failures. An unreachable database must not turn every
/// <c>LogWarning</c> in the host into something that throws — the export is best-effort.
/// </para>
/// </remarks>
public sealed class MonitorLogExporter : BaseExporter<LogRecord>
{
    private readonly IFaultStore _store;
    private readonly LogLevel _minimum;
    private readonly Action<Exception>? _onCaptureFailed;
    private readonly TimeProvider _clock;

    /// <summary>OpenTelemetry convention: the instance's service name.</summary>
    public const string ServiceName = "service.name";

    /// <summary>OpenTelemetry convention: the instance's version.</summary>
    public const string ServiceVersion = "service.version";

    /// <param name="store">Where the records are written.</param>
    /// <param name="minimum">The least a record may be and still be a fault. Warning, by default.</param>
    /// <param name="clock">The time provider. System clock when <see langword="null"/>.</param>
    /// <param name="captureFailed">
    /// Called with a record's failure, once, and only if it could not be written — the store being
    /// unreachable is expected and must not crash the export — and <strong>never</strong> for a
    /// record that simply was not a fault. <see langword="null"/> to report nothing.
    /// </param>
    public MonitorLogExporter(
        IFaultStore store,
        LogLevel minimum = LogLevel.Warning,
        TimeProvider? clock = null,
        Action<Exception>? captureFailed = null)
    {
        _store = store;
        _minimum = minimum;
        _onCaptureFailed = captureFailed;
        _clock = clock ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public override ExportResult Export(in Batch<LogRecord> batch)
    {
        // With no parent provider or resource, the app name falls back to "unknown" and the
        // version to null.
        Resource resource = ParentProvider?.GetResource() ?? Resource.Empty;
        string app = Attribute(resource, ServiceName) ?? "unknown";
        string? version = Attribute(resource, ServiceVersion);

        List<Fault> faults = [];
        foreach (LogRecord record in batch)
        {
            // LogLevel.None sorts above Critical, so it would pass the minimum check; it is
            // excluded explicitly because it means "no level", not a fault.
            if (record.LogLevel < _minimum || record.LogLevel == LogLevel.None)
            {
                continue;
            }

            faults.Add(ToFault(record, app, version));
        }

        // An empty batch, or one with nothing at or above the minimum, never starts a store call.
        if (faults.Count == 0)
        {
            return ExportResult.Success;
        }

        // Fire and forget: an export must not hold a record up waiting for a database round trip,
        // and the provider's own worker is already off the request path.
        CaptureAsync(faults);
        // Success is returned before any write finishes, so the batch processor never retries;
        // failures are seen only through the capture callback.
        return ExportResult.Success;
    }

    private Fault ToFault(LogRecord record, string app, string? version)
    {
        string category = record.CategoryName ?? "";
        FaultOrigin origin = new(app, Module(category), category);
        // A default timestamp is stamped from the clock. Otherwise the record's timestamp is taken
        // as UTC; with an offset of zero, DateTimeOffset rejects a DateTime whose Kind is Local.
        DateTimeOffset at = record.Timestamp == default ? _clock.GetUtcNow() : new DateTimeOffset(record.Timestamp, TimeSpan.Zero);
        // The id is generated here, once per record, so a retried capture of the same fault writes
        // under the same id.
        string id = ObjectId.GenerateNewId().ToString();

        Fault fault = record.Exception is { } exception
            ? FaultFactory.From(exception, origin, Level(record.LogLevel), at, id, version)
            : new Fault(id, origin, Level(record.LogLevel), "LogEntry",
                  record.FormattedMessage ?? record.Body ?? "", null, at) { Version = version };

        // Structured state — "{TenantId}" and the like — rides as context, and never becomes part
        // of the statement that defines the fault.
        if (record.Attributes is { Count: > 0 } attributes)
        {
            // Duplicate keys keep their first value and null values are dropped. {OriginalFormat}
            // is excluded because it is the message template, not context.
            fault = fault with
            {
                Context = attributes
                    .Where(a => a.Key != "{OriginalFormat}" && a.Value is not null)
                    .GroupBy(a => a.Key)
                    .ToDictionary(g => g.Key, g => g.First().Value!.ToString() ?? ""),
            };
        }

        return fault;
    }

    private async Task CaptureAsync(IReadOnlyList<Fault> faults)
    {
        // Faults are written one at a time, and a failed write does not stop the rest: three
        // faults with the second failing give two writes and one report.
        foreach (Fault fault in faults)
        {
            try
            {
                await _store.CaptureAsync(fault).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                // Every exception is caught here; the task is never awaited, so an escaping
                // exception would go unobserved.
                Report(error);
            }
        }
    }

    /// <summary>
    /// Reports a record that could not be written, with instrumentation suppressed, so a report
    /// that reaches the host's logging — normally this exporter's own provider — does not re-enter it.
    /// </summary>
    private void Report(Exception exception)
    {
        // With no callback the failure is dropped silently.
        if (_onCaptureFailed is null)
        {
            return;
        }

        using (SuppressInstrumentationScope.Begin())
        {
            _onCaptureFailed(exception);
        }
    }

    private static string? Attribute(Resource resource, string key) =>
        resource.Attributes.FirstOrDefault(a => a.Key == key).Value?.ToString();

    /// <summary>The module is the second segment of a category under the <c>Ixrito</c> anchor.</summary>
    private static string Module(string category)
    {
        string[] namespaces = category.Split('.');
        // "Ixrito.Billing.Api" gives "Billing"; "Microsoft.AspNetCore.Hosting" gives
        // "Microsoft"; an empty category gives "".
        return namespaces.Length >= 2 && namespaces[0] == "Ixrito" ? namespaces[1] : namespaces[0];
    }

    /// <summary>
    /// Error and every other level that passes the filter (Trace, Debug and Information, when the
    /// minimum is lowered) map to Error.
    /// </summary>
    private static FaultLevel Level(LogLevel level) => level switch
    {
        LogLevel.Warning => FaultLevel.Warning,
        LogLevel.Critical => FaultLevel.Critical,
        _ => FaultLevel.Error,
    };
}
