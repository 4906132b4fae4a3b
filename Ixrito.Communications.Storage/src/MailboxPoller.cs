namespace Ixrito.Communications.Storage;

using System.Net.Security;

using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Hosting;

using MimeKit;

using MailKit;

using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using MailKit.Search;

/// <summary>
/// Reads inbound mail over IMAP or POP3.
/// </summary>
public sealed class MailboxPoller(ISecretStore secrets) : IMailboxPoller
{
    /// <summary>
    /// Lists what is new without settling anything — see <see cref="SettleAsync"/>.
    /// </summary>
    public Task<IReadOnlyList<InboundMessage>> FetchAsync(Inbound from, CancellationToken ct = default)
        => from.Protocol is InboundProtocol.Pop3 ? this.FetchPop3Async(from, ct)
                                                 : this.FetchImapAsync(from, ct);

    /// <summary>
    /// Applies <see cref="AfterFetch"/> to a fetched message — see
    /// <see cref="IMailboxPoller.SettleAsync"/>. IMAP messages are addressed by their
    /// UID in the opened folder; POP3 has no persistent id beyond its session uid.
    /// </summary>
    public Task SettleAsync(Inbound from, string uid, CancellationToken ct = default)
        => from.Protocol is InboundProtocol.Pop3 ? this.SettlePop3Async(from, uid, ct)
                                                 : this.SettleImapAsync(from, uid, ct);

    /// <summary>
    /// Connects, authenticates and opens for read without fetching or deleting anything —
    /// a read-only connection check.
    /// </summary>
    public async Task<ConnectionTranscript> TestAsync(Inbound from, CancellationToken ct = default)
    {
        // The transcript is built up as steps succeed, so a failure returns every step that did
        // succeed followed by the exception line.
        var lines = new List<string>();

        try
        {
            lines.Add($"CONNECT {from.Host}:{from.Port} ({from.Protocol}, {from.Encryption})");

            if (from.Protocol is InboundProtocol.Imap)
            {
                using var client = new ImapClient();
                await this.ConnectAsync(client, from, ct).ConfigureAwait(false);
                lines.Add("LOGIN ok as " + from.Mailbox);

                var folder = await FolderAsync(client, from, ct).ConfigureAwait(false);
                // Read-only open so a test never changes flags; opening read-write could alter the
                // folder's state on some servers.
                await folder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
                lines.Add($"SELECT {folder.FullName} — {folder.Count} message(s), read-only");
                await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
            }
            else
            {
                using var client = new Pop3Client();
                await this.ConnectAsync(client, from, ct).ConfigureAwait(false);
                lines.Add("USER/PASS ok as " + from.Mailbox);

                var count = await client.GetMessageCountAsync(ct).ConfigureAwait(false);
                lines.Add($"STAT — {count} message(s)");
                await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
            }

            // Only reached when both connect and login succeeded, so a false "nothing was fetched"
            // line never follows a failure.
            lines.Add("LOGOUT — nothing was fetched or deleted");
            return new ConnectionTranscript(true, lines, null);
        }
        catch (Exception ex)
        {
            lines.Add($"{ex.GetType().Name}: {ex.Message}");
            return new ConnectionTranscript(false, lines, ex.Message);
        }
    }

    private async Task<IReadOnlyList<InboundMessage>> FetchImapAsync(Inbound from, CancellationToken ct)
    {
        using var client = new ImapClient();
        await this.ConnectAsync(client, from, ct).ConfigureAwait(false);

        var folder = await FolderAsync(client, from, ct).ConfigureAwait(false);
        // Read-only so that fetching a body does not set Seen; settling is left to SettleAsync and
        // AfterFetch.
        await folder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);

        // AfterFetch decides whether a previously-seen message returns on the next
        // poll, so this is a "list", not an "inspect": nothing here flags or moves
        // anything.
        var unseen = await folder.SearchAsync(SearchQuery.NotSeen, ct).ConfigureAwait(false);
        var found = new List<InboundMessage>(unseen.Count);

        foreach (var uid in unseen)
        {
            // Each message is fetched by UID, not index, so the UIDs stay valid for a later
            // SettleAsync in a new session.
            var mime = await folder.GetMessageAsync(uid, ct).ConfigureAwait(false);
            found.Add(ToInbound(uid.ToString(), mime));
        }

        // An exception before this line skips the QUIT; the client is then disposed without a
        // clean logout.
        await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
        return found;
    }

    private async Task<IReadOnlyList<InboundMessage>> FetchPop3Async(Inbound from, CancellationToken ct)
    {
        using var client = new Pop3Client();
        await this.ConnectAsync(client, from, ct).ConfigureAwait(false);

        // POP3 has no unseen flag, so every message still on the server is returned on each poll
        // until it is deleted.
        var uids = await client.GetMessageUidsAsync(ct).ConfigureAwait(false);
        var found = new List<InboundMessage>(uids.Count);

        for (var i = 0; i < uids.Count; i++)
        {
            // POP3 retrieves by zero-based position in this session; the uid at the same index
            // labels it.
            var mime = await client.GetMessageAsync(i, ct).ConfigureAwait(false);
            found.Add(ToInbound(uids[i], mime));
        }

        await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
        return found;
    }

    private async Task SettleImapAsync(Inbound from, string uid, CancellationToken ct)
    {
        using var client = new ImapClient();
        await this.ConnectAsync(client, from, ct).ConfigureAwait(false);

        var folder = await FolderAsync(client, from, ct).ConfigureAwait(false);
        // Read-write is needed here because flags, moves and expunges all change the folder.
        await folder.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);

        // The uid must be the decimal IMAP UID produced by FetchImapAsync; anything else throws on
        // parse.
        var id = new UniqueId(uint.Parse(uid));

        switch (from.AfterFetch)
        {
            case AfterFetch.Move:
                // The target is a child named Handled under the polled folder, e.g. "INBOX" with
                // separator '/' gives "INBOX/Handled"; it must already exist.
                var handled = await client.GetFolderAsync(folder.FullName
                    + folder.DirectorySeparator + "Handled", ct).ConfigureAwait(false);
                await folder.MoveToAsync(id, handled, ct).ConfigureAwait(false);
                break;

            case AfterFetch.Delete:
                await folder.AddFlagsAsync(id, MessageFlags.Deleted, silent: true, ct).ConfigureAwait(false);
                // Expunge removes every message flagged Deleted in the folder, not only this one.
                await folder.ExpungeAsync(ct).ConfigureAwait(false);
                break;

            default:
                // Any other AfterFetch value falls back to marking the message Seen, so the unseen
                // search stops returning it.
                await folder.AddFlagsAsync(id, MessageFlags.Seen, silent: true, ct).ConfigureAwait(false);
                break;
        }

        await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
    }

    private async Task SettlePop3Async(Inbound from, string uid, CancellationToken ct)
    {
        // Any value other than DeleteFromServer leaves the message on the server, so it is fetched
        // again on the next poll.
        if (from.AfterFetch is not AfterFetch.DeleteFromServer)
        {
            return; // POP3 has exactly two outcomes: delete it, or leave it for next time.
        }

        using var client = new Pop3Client();
        await this.ConnectAsync(client, from, ct).ConfigureAwait(false);

        // POP3 deletes by position, so the uid is matched back to the session's
        // currently-listed uids to find it.
        var uids = await client.GetMessageUidsAsync(ct).ConfigureAwait(false);
        // A uid no longer listed (already deleted elsewhere) gives -1 and is skipped silently.
        var position = uids.IndexOf(uid);

        if (position >= 0)
        {
            await client.DeleteMessageAsync(position, ct).ConfigureAwait(false);
        }

        // POP3 applies deletions only on QUIT; leaving without quit: true would keep the message.
        await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty or null Folder means the server's INBOX.
    /// </summary>
    private static async Task<IMailFolder> FolderAsync(ImapClient client, Inbound from, CancellationToken ct)
        => !string.IsNullOrEmpty(from.Folder)
            ? await client.GetFolderAsync(from.Folder!, ct).ConfigureAwait(false)
            : client.Inbox;

    private async Task ConnectAsync(MailService client, Inbound from, CancellationToken ct)
    {
        await client.ConnectAsync(from.Host, from.Port, Options(from), ct).ConfigureAwait(false);
        // The stored value is a reference; a missing secret is reported as an authentication
        // failure after the socket is already open.
        var password = await secrets.ResolveAsync(from.Secret, ct).ConfigureAwait(false)
            ?? throw new AuthenticationException(
                $"No credential is stored for {from.Secret}. The connection holds a reference; "
                + "the value lives in the host's secret store and was not found there.");
        await client.AuthenticateAsync(from.Mailbox, password, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unknown or plain encryption values map to no TLS at all, not to automatic negotiation.
    /// </summary>
    internal static SecureSocketOptions Options(Inbound from) => from.Encryption switch
    {
        Encryption.StartTls => SecureSocketOptions.StartTls,
        Encryption.SslOnConnect => SecureSocketOptions.SslOnConnect,
        _ => SecureSocketOptions.None,
    };

    /// <summary>
    /// Adapts a parsed message to the transport-neutral <see cref="InboundMessage"/>.
    /// Routing reads the addressed local-part, recovered from (in order) Delivered-To,
    /// X-Original-To, or the first To: mailbox.
    /// </summary>
    internal static InboundMessage ToInbound(string uid, MimeMessage mime)
    {
        // Delivered-To and X-Original-To are read raw from the header, so they may hold a display
        // form; only the To fallback is a bare address. All missing gives "".
        var deliveredTo = mime.Headers["Delivered-To"] ?? mime.Headers["X-Original-To"]
            ?? mime.To.Mailboxes.FirstOrDefault()?.Address ?? "";
        var from = mime.From.Mailboxes.FirstOrDefault()?.Address ?? "";
        return new InboundMessage(uid, deliveredTo, from, mime.Subject ?? "", mime.TextBody ?? "", mime.Date);
    }
}
