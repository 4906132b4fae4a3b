namespace Ixrito.DataFactory.Application.Alerts;

/// <summary>How serious an alert is.</summary>
public enum AlertSeverity
{
    /// <summary>
    /// Error is the first member, so a default AlertSeverity is Error.
    /// </summary>
    Error,
    Warning,
    Info,

    /// <summary>The Alerts screen's name for <see cref="Error"/>.</summary>
    Critical = Error,
}
