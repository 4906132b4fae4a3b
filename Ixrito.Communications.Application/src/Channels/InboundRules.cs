namespace Ixrito.Communications.Application.Channels;


/// <summary>
/// The decisions the channel editor makes as its protocol toggle moves: what port is
/// sensible by default, which "leave it" options this protocol actually has, and whether
/// the IMAP-only folder field applies at all. Dependency-free, because
/// those are exactly the decisions a UI gets wrong when it hard-codes them.
/// </summary>
public static class InboundRules
{
    /// <summary>
    /// The conventional port for this protocol-and-encryption pairing, so switching the
    /// toggle moves the port instead of leaving someone to discover that IMAP and POP3
    /// are not on the same port.
    /// </summary>
    public static int DefaultPort(InboundProtocol protocol, Encryption encryption) => (protocol, encrypted: encryption == Encryption.SslOnConnect) switch
    {
        (InboundProtocol.Imap, true) => 993,
        (InboundProtocol.Imap, false) => 143,
        (_, true) => 995,
        _ => 110,
    };

    /// <summary>
    /// What can happen to a message once it has been copied in, in the order a user
    /// would look for it. IMAP also files; POP3 can only be deleted or left alone,
    /// because POP3 has no folders to move anything into.
    /// </summary>
    public static IReadOnlyList<AfterFetch> AfterFetchOptions(InboundProtocol protocol) =>
        protocol == InboundProtocol.Imap
            ? [AfterFetch.Move, AfterFetch.MarkRead, AfterFetch.Delete]
            : [AfterFetch.DeleteFromServer, AfterFetch.Leave];

    /// <summary>True only for IMAP, the one protocol with folders to pick one for.</summary>
    public static bool FolderApplies(InboundProtocol protocol) => protocol is InboundProtocol.Imap;

    /// <summary>
    /// The one thing a user should be warned about per protocol and action, because it is
    /// the difference between a listener they set up once and one they regret: POP3 with
    /// <c>Leave</c> re-delivers everything on every poll. Null when there is nothing to flag.
    /// </summary>
    public static string? Caveat(InboundProtocol protocol, AfterFetch afterFetch) => (protocol, afterFetch) switch
    {
        (InboundProtocol.Pop3, AfterFetch.Leave) => "POP3 keeps no per-client state, so every poll will see these messages again.",
        _ => null,
    };

    /// <summary>
    /// The protocol with its port and after-fetch radio re-derived to fit it, leaving
    /// everything the user typed alone. The <i>only</i> place the two legal pairings are
    /// enforced: the editor routes every keystroke through here, so "save then switch"
    /// can never store an illegal row, and <see cref="Inbound.FolderUnchosen"/> is then a
    /// fact about stored data rather than about a transition that happens to be guarded.
    /// </summary>
    public static Inbound Switch(Inbound current, InboundProtocol to)
    {
        // Returning the same instance when nothing changes keeps a re-selected protocol from
        // resetting a port or after-fetch choice the user set by hand.
        if (current.Protocol == to) return current;

        // The first option is the fallback, so list order matters: switching POP3 to IMAP with
        // DeleteFromServer lands on Move, and IMAP to POP3 with MarkRead lands on
        // DeleteFromServer.
        var options = AfterFetchOptions(to);
        // The port is always overwritten, even a custom one, because a port typed for the old
        // protocol is almost never right for the new one; with SslOnConnect, POP3 to IMAP goes
        // from 995 to 993, and anything else gives 143 or 110.
        return current with
        {
            Protocol = to,
            Port = DefaultPort(to, current.Encryption),
            AfterFetch = options.Contains(current.AfterFetch) ? current.AfterFetch : options[0],
        };
    }
}
