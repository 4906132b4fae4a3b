namespace Ixrito.DataFactory.Application.Alerts;

/// <summary>
/// Email delivery when no SMTP relay is wired: the alert is already recorded and on the inbox, and this does
/// nothing.
/// </summary>
public sealed class NoAlertDelivery : IAlertDelivery
{
    /// <summary>
    /// Completes at once, so callers can await it like a real transport.
    /// </summary>
    public Task SendAsync(Alert alert, CancellationToken ct = default) => Task.CompletedTask;
}
