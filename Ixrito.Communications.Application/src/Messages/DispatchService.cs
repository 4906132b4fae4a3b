using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Hosting;
using Microsoft.Extensions.Logging;

namespace Ixrito.Communications.Application.Messages;

/// <summary>
/// Sends and resends messages through a message transport, and keeps
/// the ledger: policy and the suppression list are applied first,
/// every dispatch is an <see cref="Attempt"/>, and a bounce stops
/// everything for that address. A channel that fails while sending
/// is paused.
/// </summary>
public sealed class DispatchService : IMessageDispatcher
{
    /// <summary>Logged when queued messages have no channel to go through.</summary>
    public const string NoChannelNote = "No channel is configured; add one under Communications › Channels";
    
    readonly IMessageStore messages;
    readonly IChannelStore channels;
    readonly ISettingsStore settings;
    readonly IMessageTransport transport;
    readonly TimeProvider clock;
    readonly Ixrito.Application.IOperatorIdentity? @operator;
    readonly ILogger<DispatchService>? logger;

    public DispatchService(
        IMessageStore messages,
        IChannelStore channels,
        ISettingsStore settings,
        IMessageTransport transport,
        TimeProvider clock,
        Ixrito.Application.IOperatorIdentity? @operator = null,
        ILogger<DispatchService>? logger = null)
    {
        this.messages = messages;
        this.channels = channels;
        this.settings = settings;
        this.transport = transport;
        this.clock = clock;
        this.@operator = @operator;
        this.logger = logger;
    }

    /// <summary>
    /// Puts a single message back on the queue with a fresh retry
    /// budget, and records when and by whom it was resent.
    /// </summary>
    public async Task<ResendOutcome> ResendAsync(string messageId, CancellationToken ct = default)
    {
        var current = await messages.GetAsync(messageId, ct).ConfigureAwait(false);
        // A missing message gives a null message with a reason and no exception.
        if (current is null) return new ResendOutcome(null, $"Message {messageId} no longer exists");

        var refusal = current.ResendRefusal;
        // A refusal returns the message unchanged, and nothing is written.
        if (refusal is not null) return new ResendOutcome(current, refusal);

        var resent = current with
        {
            State = MessageState.Queued,
            ResolvedAt = null,

            // Only failures after this resend count against the retry budget.
            RetryBase = current.Attempts,
            Resends = [.. current.Resends, new Resend(clock.GetUtcNow(), Ixrito.Application.OperatorIdentity.NameOf(this.@operator))]
        };
        await messages.UpdateAsync(resent, ct).ConfigureAwait(false);

        // A paused channel will not send the message; the caller is told
        // its name so the operator can re-enable it.
        var channel = await channels.GetAsync(resent.ChannelId, ct).ConfigureAwait(false);
        // The resend is already saved when a paused channel is reported, so it goes out once the
        // channel sends again.
        return new ResendOutcome(resent, PausedChannel: channel is { IsSending: false } ? channel.Name : null);
    }

    /// <summary>
    /// Takes a message on behalf of a module and settles where it
    /// stands immediately: a suppressed address is recorded as bounced,
    /// while anything else is queued under the current settings on the
    /// requested or the default channel, leaving only the transport.
    /// </summary>
    public async Task<Message> DispatchAsync(OutgoingMessage outgoing, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        // The policy is captured when the message is accepted, so later changes to the settings do
        // not apply to it.
        var policy = (await settings.GetAsync(ct).ConfigureAwait(false)).ToPolicy();
        
        // The id keeps the first 12 hex characters of a new Guid.
        var id = Guid.NewGuid().ToString("n")[..12];
        if (await messages.IsSuppressedAsync(outgoing.To.Address, ct).ConfigureAwait(false))
        {
            // Recorded rather than dropped, so the refusal shows up
            // alongside the other messages.
            var refused = new Message(
                id, outgoing.Module, outgoing.To, outgoing.Subject, outgoing.Body,
                outgoing.ChannelId ?? "", MessageState.Bounced, now, policy)
            {
                ReturnPathTag = outgoing.ReturnPathTag,
                ResolvedAt = now,
                LastResponse = $"{outgoing.To.Address} is on the suppression list."
            };
            await messages.AcceptAsync(refused, ct).ConfigureAwait(false);
            return refused;
        }
        
        var message = new Message(
            id, outgoing.Module, outgoing.To, outgoing.Subject, outgoing.Body,
            outgoing.ChannelId ?? await DefaultChannelAsync(ct).ConfigureAwait(false), MessageState.Queued, now, policy)
        {
            ReturnPathTag = outgoing.ReturnPathTag
        };

        await messages.AcceptAsync(message, ct).ConfigureAwait(false);
        return message;
    }

    /// <summary>Sends every queued message that is due, and reports what happened to each.</summary>
    public async Task<IReadOnlyList<Message>> SendDueAsync(int take = 50, CancellationToken ct = default)
    {
        var now = clock.GetUtcNow();
        var due = await messages.DueAsync(now, take, ct).ConfigureAwait(false);
        var results = new List<Message>();
        var parked = 0;
        
        foreach (var queued in due)
        {
            // Nothing is sent during quiet hours; the message stays
            // queued for a later run.
            if (queued.Policy.Quiet is { } quiet && quiet.Contains(TimeOnly.FromDateTime(now.UtcDateTime))) continue;
            
            var message = queued;
            // An empty channel id here means none existed when the message was accepted; a channel
            // added since is picked up now.
            if (message.ChannelId.Length == 0)
            {
                message = message with { ChannelId = await DefaultChannelAsync(ct).ConfigureAwait(false) };
            }
            
            // Nowhere to send it: it stays queued until a channel is added.
            if (message.ChannelId.Length == 0)
            {
                parked++;
                continue;
            }

            var outcome = await SendOneAsync(message, now, ct).ConfigureAwait(false);
            // A null outcome means the channel was missing, paused or had no connection; the
            // message is left as it was and is not reported.
            if (outcome is not null) results.Add(outcome);
        }

        // One warning per run covers every parked message, instead of one per message.
        if (parked > 0) logger?.LogWarning("{Count} queued message(s) wait for a channel: {Note}", parked, NoChannelNote);

        return results;
    }

    async Task<Message?> SendOneAsync(Message message, DateTimeOffset now, CancellationToken ct)
    {
        // A missing or paused channel, or one without a connection,
        // leaves the message as it is.
        var channel = await channels.GetAsync(message.ChannelId, ct).ConfigureAwait(false);
        if (channel is null || !channel.IsSending) return null;
        
        var connection = await channels.ConnectionAsync(channel.Id, ct).ConfigureAwait(false);
        if (connection is null) return null;

        // Sandbox records the message as delivered without sending it.
        var result = message.Policy.Sandbox
            ? TransportResult.Delivered("Sandbox: accepted and not sent.")
            : await transport.SendAsync(message, connection.Out, ct).ConfigureAwait(false);
        
        // The attempt number continues across resends, because resends leave Attempts alone and
        // only move RetryBase.
        var attemptNumber = message.Attempts + 1;
        var resolvedAt = clock.GetUtcNow();
        await messages.AddAttemptAsync(
            new Attempt(message.Id, attemptNumber, resolvedAt, result.Outcome, result.Response, resolvedAt - now),
            ct).ConfigureAwait(false);

        var updated = await ApplyAsync(message, result, attemptNumber, resolvedAt, channel, ct).ConfigureAwait(false);
        await messages.UpdateAsync(updated, ct).ConfigureAwait(false);
        return updated;
    }

    /// <summary>
    /// Settles a message after an attempt. A bounce puts the address
    /// on the suppression list before the message is marked bounced.
    /// </summary>
    async Task<Message> ApplyAsync(
        Message message, TransportResult result, int attempt, DateTimeOffset at,
        Channel channel, CancellationToken ct)
    {
        switch (result.Outcome)
        {
            case MessageState.Bounced:
                // The address is suppressed before the message is settled, so later dispatches to
                // it are refused even if saving the message fails.
                await messages.SuppressAsync(
                    new Suppression(message.To.Address, result.Response, at, message.Id), ct).ConfigureAwait(false);
                return message with { State = MessageState.Bounced, ResolvedAt = at, Attempts = attempt, LastResponse = result.Response };

            case MessageState.Failed:

                // The channel is paused, and the message goes back on the
                // queue until its retry budget is spent.
                await channels.SaveAsync(channel.Pause(result.Response), ct).ConfigureAwait(false);
                // Only attempts since the last resend count: with Attempts 5 and RetryBase 3, the
                // next attempt is number 6 and counts as 3 against the budget.
                var exhausted = message.Policy.Exhausted(attempt - message.RetryBase);
                // A message that still has budget goes back to Queued with no ResolvedAt, so a
                // later run picks it up again.
                return message with
                {
                    State = exhausted ? MessageState.Failed : MessageState.Queued,
                    ResolvedAt = exhausted ? at : null,
                    Attempts = attempt,
                    LastResponse = result.Response
                };

            // Any outcome other than Bounced or Failed, the sandbox result included, counts as
            // delivered.
            default:
                return message with { State = MessageState.Delivered, ResolvedAt = at, Attempts = attempt, LastResponse = result.Response };
        }
    }

    async Task<string> DefaultChannelAsync(CancellationToken ct)
    {
        var channels = await this.channels.ListAsync(ct).ConfigureAwait(false);
        // A sending channel is preferred; failing that, the first channel even if paused, so the
        // message is bound to it and waits for it to resume. An empty string means there is no
        // channel at all.
        return channels.FirstOrDefault(c => c.IsSending)?.Id ?? channels.FirstOrDefault()?.Id ?? "";
    }
}
