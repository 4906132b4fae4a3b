using System.Security.Cryptography;
using System.Text;

using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;
using Ixrito.Monitor.Application;

namespace Ixrito.Communications.Adapters;

/// <summary>
/// The seam the Monitor module never learns about becomes, in the host, a message.
/// </summary>
/// <remarks>
/// <para>
/// Each grouped fault is filed as an outgoing message to the configured address. The dispatch task is
/// returned as is, so the caller awaits the filing and sees any failure.
/// </para>
/// </remarks>
public sealed class AlertSinkOverCommunications : IAlertSink
{
    /// <summary>
    /// Set once in the constructor. The address is used as given, with no empty check here.
    /// </summary>
    private IMessageDispatcher _dispatcher;
    private string _toAddress;

    /// <summary>
    /// The return tag stamped on the outgoing alert.
    /// </summary>
    public const string ReturnTag = "ops";

    /// <summary>The module named on the raised row. Not a literal at the call site.</summary>
    public const string ModuleName = "Monitor";

    /// <summary>
    /// Files alerts through <paramref name="dispatcher"/> to <paramref name="toAddress"/>.
    /// </summary>
    /// <param name="dispatcher">The send path.</param>
    /// <param name="toAddress">
    /// Where the alert is addressed. Configuration's job.
    /// </param>
    public AlertSinkOverCommunications(IMessageDispatcher dispatcher, string toAddress)
    {
        _dispatcher = dispatcher;
        _toAddress = toAddress;
    }

    /// <inheritdoc />
    public Task RaiseAsync(FaultGroup group, CancellationToken ct = default)
        => _dispatcher.DispatchAsync(
            new OutgoingMessage(
                Module: ModuleName,
                To: new Recipient(_toAddress),
                Subject: Subject(group),
                Body: Body(group),
                ReturnPathTag: ReturnTag),
            ct);

    /// <summary>
    /// Example: level Error, origin "api", type "Timeout", count 7 gives "[Error] api — Timeout
    /// x7".
    /// </summary>
    internal static string Subject(FaultGroup group)
        => $"[{group.Level}] {group.Origin} — {group.Type} x{group.Count}";

    internal static string Body(FaultGroup group)
    {
        string[] lines =
        [
            $"Level       {group.Level}",
            $"Origin      {group.Origin}",
            $"Type        {group.Type}",
            $"Occurrences {group.Count}",
            $"First seen  {group.FirstSeen:u}",
            $"Last seen   {group.LastSeen:u}",
            "",
            // Only a digest of the fingerprint, not its text.
            $"Fingerprint {FingerprintHash(group.Fingerprint)}",
        ];

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, or 64 lowercase hex characters. Keeping the first 12 keeps 48 bits:
    /// enough to tell groups apart in a mail, without exposing the fingerprint text.
    /// </summary>
    internal static string FingerprintHash(string fingerprint)
        => Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))[..12];
}
