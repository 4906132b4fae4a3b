using System.Net.Mail;
using Ixrito.Communications.Application.Hosting;

namespace Ixrito.Communications.Application.Channels;

/// <summary>The member's side of channels — roster, connection editing, a connection test.</summary>
public sealed class ChannelService
{
    /// <summary>The refusal a member reads where a credential is offered on a host with no
    /// secret store (TRD §17.5 step 3 — refuse, never silently discard).</summary>
    public const string NoSecretStoreRefusal = "This host has no secret store, so it cannot hold a credential.";

    private readonly IChannelStore _store;
    private readonly ISecretStore _secrets;
    private readonly IMessageTransport _transport;
    /// <summary>
    /// The poller may be null. In that case TestAsync probes only the outbound side, even when
    /// polling is on.
    /// </summary>
    private readonly IMailboxPoller? _poller;
    private readonly TimeProvider _clock;

    public ChannelService(
        IChannelStore store,
        ISecretStore? secrets = null,
        IMessageTransport? transport = null,
        IMailboxPoller? poller = null,
        TimeProvider? clock = null)
    {
        _store = store;
        _poller = poller;
        _secrets = secrets ?? new NoSecretStore();
        _transport = transport ?? new NoTransport();
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Whether this host can hold a channel's credentials at all (TRD §17.5 step 3).
    /// A host whose store is a real credential service says so through its own <see
    /// cref="ISecretStore"/>; the common desktop case is the non-persistent default, and a
    /// channel told "no credential stored and none will be" would be a dead end the member
    /// can otherwise only discover at the first send.</summary>
    public bool CanHoldCredentials => _secrets is not NoSecretStore;

    /// <summary>Every channel, in name-then-Id order — deterministic.</summary>
    public async Task<IReadOnlyList<Channel>> RosterAsync(CancellationToken ct = default)
    {
        var channels = await _store.ListAsync(ct).ConfigureAwait(false);
        // Names compare case-insensitively. The ordinal Id tiebreak keeps channels named "Sales"
        // and "sales" in a stable order between calls.
        return channels
            .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>Switch a channel on or off and persist it. Throws KeyNotFoundException for an unknown id.</summary>
    public async Task<Channel> SetEnabledAsync(string channelId, bool enabled, CancellationToken ct = default)
    {
        var channel = await ChannelAsync(channelId, ct).ConfigureAwait(false);
        // SetEnabled returns a new channel, and that new value is what gets saved and returned.
        var switched = channel.SetEnabled(enabled);
        await _store.SaveAsync(switched, ct).ConfigureAwait(false);
        return switched;
    }

    /// <summary>The channel's connection — or a blank editing form when nothing is saved yet (a channel has none until its connection is set).</summary>
    public async Task<ChannelConnection> ConnectionAsync(string channelId, CancellationToken ct = default)
    {
        // This call is made only for its throw. The channel it returns is discarded.
        await ChannelAsync(channelId, ct).ConfigureAwait(false); // KeyNotFoundException for an unknown id, as TRD §17.5 step 1 names
        return await _store.ConnectionAsync(channelId, ct).ConfigureAwait(false) ?? Blank(channelId);
    }

    /// <summary>
    /// A stored credential as the member sees it — hint only, never the value.
    /// <paramref name="reference"/> is the reference as you hold it: a connection's own
    /// <c>Out.Secret</c> or <c>In.Secret</c>.
    /// </summary>
    public CredentialView Credential(SecretRef reference, SecretHint? hint) =>
        new(
            IsSet: reference.IsSet,
            Display: !reference.IsSet ? "Not set"
                : (hint?.LastFour is { } last ? "•••• " + last : "••••")
                  + (hint is not null ? $" · set {hint.SetAt.ToLocalTime():yyyy-MM-dd}" : " · set outside the editor"),
            CanReplace: CanHoldCredentials,
            Refusal: CanHoldCredentials ? null : NoSecretStoreRefusal);

    /// <summary>
    /// Pure whole-form check of a connection being edited (TRD §17.5 step 3, §17.6).
    /// Refuses where wrong and says so, one error per offending field.
    /// </summary>
    public static IReadOnlyList<FieldError> Validate(ChannelConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var errors = new List<FieldError>();

        if (string.IsNullOrWhiteSpace(connection.Out.Host))
            errors.Add(new FieldError("Out.Host", "A host is required."));
        // The pattern is inclusive: 0 and 65536 are refused, while 1 and 65535 pass.
        if (connection.Out.Port is < 1 or > 65535)
            errors.Add(new FieldError("Out.Port", "A port is 1–65535."));
        if (!IsAddress(connection.Out.EnvelopeFrom))
            errors.Add(new FieldError("Out.EnvelopeFrom", "Envelope from must be an address."));
        if (connection.Out.MaxConnections < 1)
            errors.Add(new FieldError("Out.MaxConnections", "Max connections must be at least 1."));
        if (connection.Out.RatePerMinute < 1)
            errors.Add(new FieldError("Out.RatePerMinute", "Messages per minute must be at least 1."));

        // Poll is checked even when polling is off, because a negative value is wrong in any
        // state. Zero is allowed and is the blank form's default.
        if (connection.In.Poll < TimeSpan.Zero)
            errors.Add(new FieldError("In.Poll", "Poll every cannot be negative."));

        if (connection.In.Polls)
        {
            if (string.IsNullOrWhiteSpace(connection.In.Host))
                errors.Add(new FieldError("In.Host", "A host is required while polling is on."));
            if (connection.In.Port is < 1 or > 65535)
                errors.Add(new FieldError("In.Port", "A port is 1–65535."));
            if (!IsAddress(connection.In.Mailbox))
                errors.Add(new FieldError("In.Mailbox", "Mailbox address must be an address."));
        }

        // This check runs even while polling is off, so a protocol and after-fetch pairing that
        // does not fit is refused regardless of the Polls setting.
        if (!InboundRules.AfterFetchOptions(connection.In.Protocol).Contains(connection.In.AfterFetch))
            errors.Add(new FieldError("In.AfterFetch", $"{connection.In.Protocol} cannot {connection.In.AfterFetch} after fetching."));

        return errors;
    }

    /// <summary>One email address, alone — nothing trailing (TRD §17.5 step 3: address syntax).</summary>
    private static bool IsAddress(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && MailAddress.TryCreate(value, out var address)
        // MailAddress.TryCreate trims and tolerates a display name,
        // so compare it back to the trimmed input.
        && address.Address == value.Trim();

    /// <summary>
    /// A blank form is never stored by this method. Its SecretRef("") references are unset
    /// placeholders, and the outbound host and envelope address are left empty, so the blank form
    /// fails Validate until the member fills them in.
    /// </summary>
    private static ChannelConnection Blank(string channelId) =>
        new(channelId,
            new Outbound("", 587, Encryption.StartTls, "", new SecretRef(""), "PLAIN", "", 4, 120, true),
            new Inbound(InboundProtocol.Imap, "", InboundRules.DefaultPort(InboundProtocol.Imap, Encryption.SslOnConnect), Encryption.SslOnConnect, "",
                new SecretRef(""), "INBOX", TimeSpan.Zero, AfterFetch.MarkRead),
            Array.Empty<Messages.RoutingRule>());

    /// <summary>
    /// Save the connection minus <i>secret material</i> (TRD §17.5 step 3): the host supplies a
    /// password it alone knows by naming a <c>newOutPassword</c>/<c>newInPassword</c> — a null
    /// one keeps the stored credential, an empty one is refused — and the service stores each
    /// into the <see cref="ISecretStore"/>, namespacing the reference per channel (a credential
    /// entered on one channel is never offered for another).
    /// </summary>
    public async Task<ConnectionSaveResult> SaveConnectionAsync(
        string channelId,
        ChannelConnection edit,
        string? newOutPassword = null,
        string? newInPassword = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(edit);
        await ChannelAsync(channelId, ct).ConfigureAwait(false); // KeyNotFoundException for an unknown id, as TRD §17.5 step 1 names
        var saved = await _store.ConnectionAsync(channelId, ct).ConfigureAwait(false) ?? Blank(channelId);

        // Field errors and password refusals are gathered together, so the member sees every
        // problem in one pass instead of fixing them one at a time.
        var errors = new List<FieldError>(Validate(edit));
        Refuse(errors, "Out.Password", newOutPassword);
        Refuse(errors, "In.Password", newInPassword);
        if (errors.Count > 0)
            return new(false, errors, null);

        // The store is written only after validation passes, so a refused form never leaves a new
        // secret behind. A null password reuses the saved reference and hint, so an edit that
        // omits the password keeps the credential stored earlier rather than clearing it.
        var (outRef, outHint) = newOutPassword is { } outP
            ? await StoreAsync(channelId + ".outbound", outP, ct).ConfigureAwait(false)
            : (saved.Out.Secret, saved.Out.SecretHint);
        var (inRef, inHint) = newInPassword is { } inP
            ? await StoreAsync(channelId + ".inbound", inP, ct).ConfigureAwait(false)
            : (saved.In.Secret, saved.In.SecretHint);

        // The edit's own Secret and SecretHint are overwritten, so whatever reference the form
        // carried is ignored; only a stored password or the saved one can end up in the
        // connection. ChannelId is also forced to the argument.
        var connection = edit with
        {
            ChannelId = channelId,
            Out = edit.Out with { Secret = outRef, SecretHint = outHint },
            In = edit.In with { Secret = inRef, SecretHint = inHint },
        };
        await _store.SaveConnectionAsync(connection, ct).ConfigureAwait(false);
        return new(true, Array.Empty<FieldError>(), connection);
    }

    /// <summary>
    /// Refuse rather than discard an offered password (TRD §17.5 step 3): with
    /// <see cref="NoSecretStoreRefusal"/> when this host has no secret store, otherwise
    /// when the password is empty. A password not offered is not checked.
    /// </summary>
    private void Refuse(List<FieldError> errors, string field, string? newPassword)
    {
        // A password that is not offered is never checked, so saving on a host with no secret
        // store still works as long as no credential is offered.
        if (newPassword is null)
            return;
        if (!CanHoldCredentials)
            errors.Add(new(field, NoSecretStoreRefusal));
        else if (newPassword.Length == 0)
            errors.Add(new(field, "A password cannot be empty."));
    }

    private async Task<(SecretRef Reference, SecretHint Hint)> StoreAsync(
        string owner, string value, CancellationToken ct)
    {
        // The hint is taken from the plain value before it is handed to the store, because
        // afterwards only the reference is held and the value cannot be read back.
        var hint = SecretHint.Capture(value, _clock.GetUtcNow());   // from the value as entered
        var reference = await _secrets.StoreAsync(owner, value, ct).ConfigureAwait(false);
        return (reference, hint);
    }

    /// <summary>
    /// The result a member reads where they expected "connected" (TRD §17.5 step 4)
    /// — the outbound probe always, the inbound one beside it when polling is on. Never
    /// saves: a host that cannot reach its relay reports that in the transcript.
    /// </summary>
    public async Task<ConnectionTestResult> TestAsync(string channelId, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        // Unlike the other entry points, an unknown channel and a channel with no saved connection
        // both come back as a failed result rather than an exception.
        var connection = await _store.ConnectionAsync(channelId, ct).ConfigureAwait(false);
        var at = _clock.GetUtcNow();

        if (connection is null)
            return new(false, at, Array.Empty<string>(), $"Channel {channelId} has no saved connection to test.");

        var transcript = await _transport.TestAsync(connection.Out, ct).ConfigureAwait(false);
        var lines = new List<string>(transcript.Lines);
        var passed = transcript.Ok;
        var error = transcript.Error;

        // Polling off, or no poller on this host: the outbound half is the whole test.
        if (connection.In.Polls && _poller is not null)
        {
            var inbound = await _poller.TestAsync(connection.In, ct).ConfigureAwait(false);
            lines.AddRange(inbound.Lines);
            // Both halves must pass for the test to pass. The first error wins, so an outbound
            // failure is reported ahead of an inbound one, while the inbound lines are still
            // appended to the transcript.
            passed &= inbound.Ok;
            error ??= inbound.Error;
        }

        return new(passed, at, lines, error);
    }

    private async Task<Channel> ChannelAsync(string channelId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channelId);
        return await _store.GetAsync(channelId, ct).ConfigureAwait(false)
               ?? throw new KeyNotFoundException($"No channel {channelId}.");
    }
}
