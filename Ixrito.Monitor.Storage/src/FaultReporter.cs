namespace Ixrito.Monitor.Storage;

using Ixrito.Monitor.Application;
using Microsoft.Extensions.Logging;

/// <summary>The default <see cref="IFaultReporter"/>: reports an expected fault through a logger (ADR 0015).</summary>
/// <remarks>
/// <para>
/// Because a report travels through <see cref="ILogger"/>, where it goes is the host's choice, not
/// this reporter's: a host whose logging provider captures under the monitor writes an expected
/// fault into the store; a host that does not has it written to its own console log. Nothing here
/// knows about the monitor store, which is exactly the point.
/// </para>
/// <para>
/// The constructor that takes a logger factory resolves a logger under <see cref="CategoryFor"/>
/// per report, so a report lands under its module and surface like a library fault does. A caller
/// that hands a single logger gets it class-wide.
/// </para>
/// </remarks>
public sealed class FaultReporter : IFaultReporter
{
    private readonly ILogger? _logger;
    private readonly ILoggerFactory? _loggers;

    /// <summary>
    /// A reporter whose logger is the one the host built for it — class-wide.
    /// </summary>
    public FaultReporter(ILogger logger) => _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// A reporter that reports under the library's own
    /// <c>Ixrito.&lt;module&gt;[.&lt;surface&gt;]</c> category, the same way a library fault
    /// lands (ADR 0015) — resolving a logger per report.
    /// </summary>
    public FaultReporter(ILoggerFactory loggers) => _loggers = loggers ?? throw new ArgumentNullException(nameof(loggers));

    /// <summary>
    /// The category a report's origin logs under:
    /// <c>Ixrito.&lt;module&gt;[.&lt;surface&gt;]</c>.
    /// </summary>
    public static string CategoryFor(FaultOrigin origin) =>
        origin.Surface is { Length: > 0 } surface
            ? $"Ixrito.{origin.Module}.{surface}"
            : $"Ixrito.{origin.Module}";

    /// <inheritdoc />
    /// <remarks>
    /// The log level carries the severity: a consequential expected fault is an error, a transient
    /// one a warning. The exception is passed through unchanged, so an exporter that captures
    /// monitor records recovers the same fault it would have for the exception thrown.
    /// </remarks>
    public void Report(Exception exception, FaultOrigin origin, FaultLevel level = FaultLevel.Error)
    {
        // This maps the inverse of the exporter's level mapping, so Warning, Error and Critical
        // round-trip unchanged into the store.
        LogLevel logLevel = level switch
        {
            FaultLevel.Warning => LogLevel.Warning,
            FaultLevel.Critical => LogLevel.Critical,
            _ => LogLevel.Error,
        };

        // The message names the module and the surface; with a factory, the category carries them too.
        (_logger ?? _loggers!.CreateLogger(CategoryFor(origin)))
            .Log(logLevel, exception, "{Module} {Surface}", origin.Module, origin.Surface ?? "");
    }
}
