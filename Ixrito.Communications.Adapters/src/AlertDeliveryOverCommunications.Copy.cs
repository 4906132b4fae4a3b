using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;
using Ixrito.DataFactory.Application.Alerts;

using Microsoft.Extensions.Logging;

namespace Ixrito.Communications.Adapters;

/// <summary>
/// The seam the DataFactory module never learns about becomes, in the host, a message.
/// </summary>
/// <remarks>
/// <para>
/// The chase files an OUTGOING message, because a stuck job is something the system tells a PERSON
/// about — so there is no inbox half here. A failed dispatch is logged, never thrown back at the caller.
/// </para>
/// </remarks>
public sealed class AlertDeliveryOverCommunications : IAlertDelivery
{
    /// <summary>
    /// The dispatcher, address and logger are set once in the constructor and never reassigned, so
    /// one instance serves every alert.
    /// </summary>
    private IMessageDispatcher _dispatcher;
    private string _toAddress;
    private ILogger<AlertDeliveryOverCommunications>? _logger;

    /// <summary>
    /// The return tag stamped on the outgoing message.
    /// </summary>
    public const string ReturnTag = "ops";

    /// <summary>The module named on the outgoing row. Not a literal at the call site.</summary>
    public const string ModuleName = "Data Factory";

    /// <summary>
    /// Relays through <paramref name="dispatcher"/> to <paramref name="toAddress"/>.
    /// </summary>
    /// <param name="dispatcher">The send path.</param>
    /// <param name="toAddress">
    /// Where the chase is sent. Configuration's job. When empty, nothing is sent.
    /// </param>
    /// <param name="logger">Swallowed-failure logging; optional.</param>
    public AlertDeliveryOverCommunications(
        IMessageDispatcher dispatcher,
        string toAddress,
        ILogger<AlertDeliveryOverCommunications>? logger = null)
    {
        _dispatcher = dispatcher;
        _toAddress = toAddress;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task SendAsync(Alert alert, CancellationToken ct = default)
    {
        // No on-call address: this does not manufacture a message to nobody.
        if (_toAddress.Length == 0)
        {
            return;
        }

        // Every failure is logged and swallowed, so SendAsync completes normally even when nothing
        // was filed.
        try
        {
            await _dispatcher.DispatchAsync(
                new OutgoingMessage(
                    Module: ModuleName,
                    Recipient: new Recipient(_toAddress),
                    Subject: Subject(alert),
                    Body: Body(alert),
                    ReturnTag: ReturnTag),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ct.IsCancellationRequested)
        {
            // Only the exception type name is logged, not its message or stack.
            _logger?.LogWarning(
                "Alert {AlertId} for {Target} was not delivered: cancelled ({ExceptionType})",
                alert.Id, alert.Target, ex.GetType().FullName);
        }
        catch (Exception ex)
        {
            _logger?.LogError(
                "Alert {AlertId} for {Target} was not delivered to on-call: {ExceptionType}",
                alert.Id, alert.Target, ex.GetType().FullName);
        }
    }

    /// <summary>
    /// Example: severity High, target "orders", title "Stuck" gives "[High] orders — Stuck".
    /// </summary>
    internal static string Subject(Alert alert)
        => $"[{alert.Severity}] {alert.Target} — {alert.Title}";

    internal static string Body(Alert alert)
    {
        // Title and reason are each followed by a blank line. The "u" format writes Raised in
        // sortable universal form, ending in Z.
        string[] lines =
        [
            alert.Title,
            "",
            alert.Why,
            "",
            "Target   " + alert.Target,
            $"Severity {alert.Severity}",
            $"Raised   {alert.Raised:u}",
        ];

        return string.Join(Environment.NewLine, lines);
    }
}
