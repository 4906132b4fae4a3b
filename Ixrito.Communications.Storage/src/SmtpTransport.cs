using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
namespace Ixrito.Communications.Storage;
/// <summary>SMTP out, MailKit.</summary>
public sealed class SmtpTransport : IMessageTransport
{
	private readonly ISecretStore _secrets;
	public SmtpTransport(ISecretStore secrets) { _secrets = secrets; }
	/// <summary>
	/// Failures come back as a result rather than an exception: refused commands are classified,
	/// connection-level errors become Failed.
	/// </summary>
	public async Task<TransportResult> SendAsync(Message message, Outbound via, CancellationToken ct = default)
	{
		try
		{
			using var client = new SmtpClient();
			await ConnectAsync(client, via, ct).ConfigureAwait(false);
			var response = await client.SendAsync(Build(message, via), ct).ConfigureAwait(false);
			// Disconnecting with QUIT only after the send; a failure before it leaves disposal to
			// close the client.
			await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
			return TransportResult.Delivered(response);
		}
		catch (SmtpCommandException rejected) { return Classify(rejected); }
		catch (Exception unexpected) when (unexpected is SmtpProtocolException
			or AuthenticationException or SslHandshakeException or NotSupportedException
			or System.Net.Sockets.SocketException or System.IO.IOException or TimeoutException)
		{
			// The connection itself is what failed, which is reachability,
			// not a rejection. Saying so is the whole office's job: "the
			// channel is up but the server refuses this address" and "the
			// channel cannot be reached" are opposite instructions.
			return TransportResult.Failed($"{unexpected.GetType().Name}: {unexpected.Message}");
		}
	}
	internal static TransportResult Classify(SmtpCommandException command)
	{
		// SMTP 5xx replies are permanent, 4xx temporary; for example 550 is permanent, 450 is not.
		var permanent = (int)command.StatusCode >= 500;
		var detail = $"{(int)command.StatusCode} {command.Message}".Trim();
		// Only a permanent recipient refusal counts as a bounce; a temporary refusal or any other
		// rejected command is a failure worth retrying.
		return command.ErrorCode == SmtpErrorCode.RecipientNotAccepted && permanent
			? TransportResult.Bounced(detail)
			: TransportResult.Failed(detail);
	}
	/// <summary>
	/// Records each step so a failure shows how far the conversation got before it stopped.
	/// </summary>
	public async Task<ConnectionTranscript> TestAsync(Outbound via, CancellationToken ct = default)
	{
		var lines = new List<string>();
		try
		{
			using var client = new SmtpClient();
			lines.Add($"CONNECT {via.Host}:{via.Port} ({via.Encryption})");
			await ConnectAsync(client, via, ct).ConfigureAwait(false);
			lines.Add($"EHLO ok — capabilities: {client.Capabilities}");
			// Authentication already happened inside ConnectAsync; this only records it when a
			// user is set.
			if (via.User.Length > 0) lines.Add("AUTH " + via.AuthMechanism + " ok as " + via.User);
			// NOOP, never MAIL FROM / RCPT TO: a connection test must not
			// send anything, and it must not leave an open transaction.
			await client.NoOpAsync(ct).ConfigureAwait(false);
			lines.Add("NOOP ok — nothing was sent");
			await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
			lines.Add("QUIT");
			return new ConnectionTranscript(true, lines, null);
		}
		catch (Exception failure)
		{
			// Any exception ends the test, including cancellation and a missing credential, and
			// becomes a failed transcript.
			lines.Add($"{failure.GetType().Name}: {failure.Message}");
			return new ConnectionTranscript(false, lines, failure.Message);
		}
	}
	private async Task ConnectAsync(SmtpClient client, Outbound via, CancellationToken ct)
	{
		await client.ConnectAsync(via.Host, via.Port, Options(via), ct).ConfigureAwait(false);
		// An empty user means the server is used without authenticating, so no secret is looked
		// up.
		if (via.User.Length == 0) return;
		// A missing secret throws AuthenticationException, which SendAsync reports as unreachable
		// rather than bounced.
		var password = await _secrets.ResolveAsync(via.Secret, ct).ConfigureAwait(false)
			?? throw new AuthenticationException(
				$"No credential is stored for {via.Secret}. The connection holds a reference; " +
				"the value lives in the host's secret store and was not found there.");
		await client.AuthenticateAsync(via.User, password, ct).ConfigureAwait(false);
	}
	/// <remarks>
	/// STARTTLS and required TLS are different things. Opportunistic TLS
	/// lets a client that already spoke in the clear carry on in the
	/// clear, so a connection that may not go plain refuses to send
	/// rather than silently doing so.
	/// </remarks>
	internal static SecureSocketOptions Options(Outbound via) => via.Encryption switch
	{
		Encryption.SslOnConnect => SecureSocketOptions.SslOnConnect,
		Encryption.StartTls => via.RequireTls ? SecureSocketOptions.StartTls : SecureSocketOptions.StartTlsWhenAvailable,
		_ => via.RequireTls ? SecureSocketOptions.StartTls : SecureSocketOptions.None
	};
	/// <summary>
	/// The envelope sender on the wire, and only there: the message's
	/// own From header is the sending mailbox, which is the same for
	/// every tenant and must not be the thing that carries the tag.
	/// </summary>
	internal static MimeMessage Build(Message message, Outbound via)
	{
		var mime = new MimeMessage
		{
			Subject = message.Subject,
			Body = new TextPart("plain") { Text = message.Body }
		};
		// EnvelopeFrom must parse as a mailbox address, or Parse throws before anything is sent.
		mime.From.Add(MailboxAddress.Parse(via.EnvelopeFrom));
		mime.To.Add(new MailboxAddress(message.To.Name ?? string.Empty, message.To.Address));
		// Without a tag the message carries no Sender, and the envelope sender stays the plain
		// EnvelopeFrom.
		if (message.ReturnPathTag is { Length: > 0 })
			mime.Sender = MailboxAddress.Parse(ReturnPath.Stamp(via.EnvelopeFrom, message.ReturnPathTag, message.Id));
		return mime;
	}
}
