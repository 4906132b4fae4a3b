/*
 * Holds one alert as an immutable positional record with value-based equality.
 */
namespace Ixrito.DataFactory.Application.Alerts;

public sealed record Alert(
    string Id,
    AlertSeverity Severity,
    string Title,
    string Why,
    string Target,
    DateTimeOffset Raised,
    bool Acknowledged,
    bool Cleared);
