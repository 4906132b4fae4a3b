/*
 * Runs the communications module end to end against Mongo and a mail relay and mailbox on
 * localhost. Messages are filed through the dispatcher, sent or fetched only by worker passes the
 * test runs itself, and then read back from the message, channel, suppression and reply stores.
 * Each test composes its own service provider with ComposeAsync from the statically imported
 * CommsHost, which also supplies Token, Address, ArrivedAsync, ClosedPort and the mailbox
 * credentials. Token gives each test its own value for addresses and subjects, so ArrivedAsync
 * picks out that test's mail.
 */
using Ixrito.Accounting.Application.Documents;
using Ixrito.Accounting.Application.Settlement;
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Communications.Application.Channels;
using Ixrito.Communications.Application.Hosting;
using Ixrito.Communications.Application.Messages;
using Ixrito.Communications.Application.Worker;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using static BriraBex.Tests.Communications.CommsHost;

namespace BriraBex.Tests.Communications;

public sealed class CommunicationsTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>
    /// Newly filed messages land on this seed channel, as the first test asserts.
    /// </summary>
    private const string Seed = ChannelScaffold.SeedChannelId;

    /// <summary>
    /// Files a message the way a module would and returns it in its first state. The body comes
    /// from the subject: "Hello x" gives "Body of Hello x", which the first test compares on
    /// arrival. A tag becomes the message's return-path tag.
    /// </summary>
    private static Task<Message> FileAsync(IServiceProvider host, string to, string subject, string? tag = null) =>
        host.GetRequiredService<IMessageDispatcher>().DispatchAsync(
            new OutgoingMessage("Tests", new Recipient(to), subject, "Body of " + subject, ReturnPathTag: tag));

    /// <summary>
    /// Runs one worker pass by hand. The reply test passes poll: true to have inbound mail fetched.
    /// </summary>
    private static Task<Pass> PassAsync(IServiceProvider host, bool poll = false) =>
        host.GetRequiredService<WorkerPass>().RunAsync(poll, CancellationToken.None);

    [Fact]
    public async Task A_due_message_is_sent_by_one_worker_pass_and_recorded_delivered()
    {
        await using var host = await ComposeAsync(mongo.ConnectionString);
        var token = Token();
        var queued = await FileAsync(host, Address(token), "Hello " + token);
        // Filing only queues the message, on the seed channel, before any pass has run.
        Assert.Equal((MessageState.Queued, Seed), (queued.State, queued.ChannelId));

        var pass = await PassAsync(host);
        // One pass touched one message and delivered it, with no pass-level error. The cast lets
        // the tuple compare against a null Error.
        Assert.Equal((1, 1, (string?)null), (pass.Delivered, pass.Touched, pass.Error));
        var store = host.GetRequiredService<IMessageStore>();
        Assert.Equal(MessageState.Delivered, (await store.GetAsync(queued.Id))!.State);
        // Exactly one attempt was logged, numbered 1, with the outcome Delivered.
        var attempt = Assert.Single(await store.AttemptsAsync(queued.Id));
        Assert.Equal((1, MessageState.Delivered), (attempt.Number, attempt.Outcome));
        Assert.Equal("Body of Hello " + token, (await ArrivedAsync(token)).TextBody.Trim());

        // Sent once: the next pass finds nothing due, and a delivered message is not resent.
        Assert.Equal(0, (await PassAsync(host)).Touched);
        Assert.False((await host.GetRequiredService<DispatchService>().ResendAsync(queued.Id)).Queued);
    }

    [Fact]
    public async Task A_refused_recipient_bounces_is_suppressed_and_the_next_message_is_refused_at_once()
    {
        await using var host = await ComposeAsync(mongo.ConnectionString);
        // This is a localhost address with no mailbox behind it, which the test expects the relay
        // to reject.
        var stranger = $"no-such-user-{Token()}@localhost";
        var first = await FileAsync(host, stranger, "Hello stranger");

        Assert.Equal(0, (await PassAsync(host)).Delivered);
        var store = host.GetRequiredService<IMessageStore>();
        var bounced = (await store.GetAsync(first.Id))!;
        Assert.Equal(MessageState.Bounced, bounced.State);
        // LastResponse keeps the relay's reply. 550 is SMTP's permanent "mailbox unavailable"
        // reply code.
        Assert.StartsWith("550", bounced.LastResponse);
        // The bounce puts the address on the suppression list.
        Assert.Contains(stranger, (await store.SuppressionsAsync()).Select(s => s.Address));
        // A bounce is the address's fault, not the channel's: the channel keeps sending.
        Assert.True((await host.GetRequiredService<IChannelStore>().GetAsync(Seed))!.IsSending);

        // A message to a suppressed address is refused when it is filed. It comes back already
        // Bounced, names the suppression list, and leaves nothing for the next pass.
        var second = await FileAsync(host, stranger, "Hello again");
        Assert.Equal(MessageState.Bounced, second.State);
        Assert.Contains("suppression list", second.LastResponse);
        Assert.Equal(0, (await PassAsync(host)).Touched);
        // Resending the first, bounced message is refused because its address is suppressed.
        Assert.Equal("The address is suppressed", (await host.GetRequiredService<DispatchService>().ResendAsync(first.Id)).Refusal);
    }

    [Fact]
    public async Task A_reply_polled_over_imap_is_matched_to_its_message_by_the_return_tag()
    {
        // A secret store is supplied so the inbound mailbox password can be saved. Without one,
        // saving a password is refused, as the channel-save test shows.
        var secrets = new MemorySecrets();
        await using var host = await ComposeAsync(mongo.ConnectionString, secrets);
        var channels = host.GetRequiredService<ChannelService>();
        var token = Token();
        var current = await channels.ConnectionAsync(Seed);
        // The seed connection is copied with an IMAP inbound side on the local mailbox (port 143,
        // no encryption, INBOX, mark read after fetch). It also gets a single routing rule built
        // from the token that targets Accounting.
        var polled = current with
        {
            In = new Inbound(InboundProtocol.Imap, "127.0.0.1", 143, Encryption.None, Mailbox, default, "INBOX",
                TimeSpan.FromMinutes(2), AfterFetch.MarkRead),
            Routing = [new RoutingRule(token, "Accounting", 0)],
        };
        var saved = await channels.SaveConnectionAsync(Seed, polled, newInPassword: MailboxPassword);
        // Footer serves as the failure message if the save is refused.
        Assert.True(saved.Saved, saved.Footer);

        var sent = await FileAsync(host, Address("out" + token), "Quote " + token, tag: token);
        Assert.Equal(1, (await PassAsync(host)).Delivered);
        // The envelope sender carries the tag and the message id; the customer answers it.
        var returnPath = (await ArrivedAsync("Quote " + token)).Headers[HeaderId.ReturnPath].Trim(' ', '<', '>');
        // The return path has the form comms+<tag>.<message id>@localhost. With tag abc and id 123
        // it reads comms+abc.123@localhost. Spaces and angle brackets are trimmed from the header
        // first.
        Assert.Equal($"comms+{token}.{sent.Id}@localhost", returnPath);
        var answer = new MimeMessage { Subject = "Re: Quote " + token, Body = new TextPart("plain") { Text = "Agreed." } };
        answer.From.Add(MailboxAddress.Parse("customer@example.com"));
        answer.To.Add(MailboxAddress.Parse(returnPath));
        // The customer's answer goes straight to the relay on port 25 without TLS, addressed to
        // that return path. ArrivedAsync then waits for it in the mailbox before the polling pass.
        using (var smtp = new SmtpClient())
        {
            await smtp.ConnectAsync("127.0.0.1", 25, SecureSocketOptions.None);
            await smtp.SendAsync(answer);
            await smtp.DisconnectAsync(true);
        }
        await ArrivedAsync("Re: Quote " + token);

        var pass = await PassAsync(host, poll: true);
        Assert.Null(pass.Error);
        // The reply is listed under Accounting. Its InReplyTo is the sent message's id, which the
        // reply carries only through its return-path address.
        var reply = Assert.Single(await host.GetRequiredService<IReplyStore>().ListAsync("Accounting"),
            r => r.Subject == "Re: Quote " + token);
        Assert.Equal((sent.Id, "customer@example.com", "Agreed."), (reply.InReplyTo, reply.From, reply.Body.Trim()));
    }

    [Fact]
    public async Task Channel_save_refuses_bad_fields_and_the_connection_test_reaches_the_relay_or_says_why_not()
    {
        await using var host = await ComposeAsync(mongo.ConnectionString);
        var channels = host.GetRequiredService<ChannelService>();
        var current = await channels.ConnectionAsync(Seed);

        // Port 0 and an envelope sender that is not an address are invalid. The new password is
        // refused because this host has no secret store, so three errors come back, in that order.
        var bad = current with { Out = current.Out! with { Port = 0, EnvelopeFrom = "not an address" } };
        var refused = await channels.SaveConnectionAsync(Seed, bad, newOutPassword: "hunter2-hunter2");
        Assert.False(refused.Saved);
        Assert.Equal(["Out.Port", "Out.EnvelopeFrom", "Out.Password"], refused.Errors.Select(e => e.Field));
        Assert.Equal(ChannelService.NoSecretStoreRefusal, refused.Errors[2].Message);
        Assert.StartsWith("3 fields need fixing", refused.Footer);
        // The refused save changed nothing: the stored port is still 25.
        Assert.Equal(25, (await channels.ConnectionAsync(Seed)).Out!.Port);
        // POP3 has no folders to move a fetched message into.
        var pop = current with { In = current.In! with { Protocol = InboundProtocol.Pop3, AfterFetch = AfterFetch.Move } };
        // Validate is static, so the rule can be checked without saving anything.
        Assert.Equal("In.AfterFetch", Assert.Single(ChannelService.Validate(pop)).Field);

        // The connection test runs against the saved settings. Its lines include an accepted NOOP,
        // SMTP's do-nothing command.
        var test = await channels.TestAsync(Seed);
        Assert.True(test.Passed, test.Error);
        Assert.Contains(test.Lines, l => l.StartsWith("NOOP ok"));

        // Once the outbound port is moved to ClosedPort(), the same test reports Passed false with
        // an Error rather than throwing.
        Assert.True((await channels.SaveConnectionAsync(Seed, current with { Out = current.Out! with { Port = ClosedPort() } })).Saved);
        var closed = await channels.TestAsync(Seed);
        Assert.False(closed.Passed);
        Assert.NotNull(closed.Error);
    }

    [Fact]
    public async Task A_failed_send_pauses_the_channel_and_resend_requeues_only_a_failed_message()
    {
        await using var host = await ComposeAsync(mongo.ConnectionString, seed: Relay(ClosedPort()));
        // MaxAttempts is set to 1 before filing. The pass below makes exactly one attempt and
        // delivers nothing.
        await host.GetRequiredService<ISettingsStore>().SaveAsync(new CommunicationsSettings { MaxAttempts = 1 });
        var message = await FileAsync(host, Address(Token()), "Unreachable");

        Assert.Equal((0, 1), ((await PassAsync(host)).Delivered, (await host.GetRequiredService<IMessageStore>().AttemptsAsync(message.Id)).Count));
        var dispatch = host.GetRequiredService<DispatchService>();
        var channel = (await host.GetRequiredService<IChannelStore>().GetAsync(Seed))!;
        // The failed send turns the channel off and records why.
        Assert.False(channel.IsSending);
        Assert.NotNull(channel.PausedReason);

        // A failed message can be resent while the channel is paused. It is queued again with
        // RetryBase 1 after its one attempt, one resend is recorded, and the notice names the
        // paused channel.
        var resent = await dispatch.ResendAsync(message.Id);
        Assert.True(resent.Queued);
        Assert.Equal((MessageState.Queued, 1), (resent.Message.State, resent.Message.RetryBase));
        Assert.Single(resent.Message.Resends);
        Assert.Equal("Queued — channel SMTP is paused; turn it on to send", resent.Notice);
        // The paused channel holds it back; a queued message is not resent again; a missing one is named.
        Assert.Equal(0, (await PassAsync(host)).Touched);
        Assert.Equal("Queued messages send on the next pass", (await dispatch.ResendAsync(message.Id)).Refusal);
        Assert.Null((await dispatch.ResendAsync("no-such-id")).Message);
    }

    [Fact]
    public async Task A_failed_tls_handshake_fails_the_send_instead_of_the_pass()
    {
        await using var host = await ComposeAsync(mongo.ConnectionString);
        var channels = host.GetRequiredService<ChannelService>();
        var current = await channels.ConnectionAsync(Seed);
        // TLS from the first byte against the relay's plain port: the handshake cannot succeed.
        Assert.True((await channels.SaveConnectionAsync(Seed, current with { Out = current.Out! with { Encryption = Encryption.SslOnConnect } })).Saved);
        var message = await FileAsync(host, Address(Token()), "Handshake");

        // The handshake error is recorded as a Failed attempt on the message, while the pass
        // itself reports no error.
        Assert.Null((await PassAsync(host)).Error);
        var failed = (await host.GetRequiredService<IMessageStore>().AttemptsAsync(message.Id)).Single();
        Assert.Equal(MessageState.Failed, failed.Outcome);
    }

    [Fact]
    public async Task An_accounting_invoice_filed_through_the_delivery_adapter_arrives_in_the_mailbox()
    {
        await using var host = await ComposeAsync(mongo.ConnectionString);
        var delivery = host.GetRequiredService<IInvoiceDelivery>();
        var number = "INV-" + Token();
        var invoice = new InvoiceDetail(
            new InvoiceSummary(number, "Harbour Freight", new DateOnly(2026, 1, 5), new DateOnly(2026, 2, 4), 1234.5m, 1234.5m, InvoiceStatus.Sent),
            [new DocumentLine("l1", "Container drayage", 2m, 617.25m)]);

        // The recipient is built from the lower-cased invoice number, so ArrivedAsync can find the
        // mail by that number.
        var outcome = await delivery.SendAsync(invoice, Address(number.ToLowerInvariant()));
        Assert.True(outcome.Accepted, outcome.Detail);
        Assert.Equal(1, (await PassAsync(host)).Delivered);
        var mail = await ArrivedAsync(number);
        Assert.Contains("Container drayage", mail.TextBody);
        // Invoices take the inv tag in the comms+<tag>.<id> return path.
        Assert.StartsWith("comms+inv.", mail.Headers[HeaderId.ReturnPath].Trim('<'));

        // An empty recipient is refused by the adapter.
        Assert.False((await delivery.SendAsync(invoice, "")).Accepted);
    }

    [Fact]
    public async Task The_agent_tools_send_through_the_pipeline_and_list_the_log()
    {
        await using var host = await ComposeAsync(mongo.ConnectionString);
        // Exactly one tool source is registered for the communications module. Its tools are
        // wrapped below the way the chat agent invokes them.
        var tools = host.GetServices<IAgentToolSource>().Single(s => s.ModuleId == "communications").Tools;
        // Called as the chat agent calls a module tool.
        async Task<string> Call(string name, Dictionary<string, object?> args)
        {
            var tool = tools.Single(t => t.Name == name);
            var function = AIFunctionFactory.Create(tool.Implementation, tool.Name, tool.Description);
            // AIFunctionFactory wraps the tool's delegate and binds the dictionary entries to its
            // parameters by name. The result is turned into text with surrounding quotes trimmed,
            // since a string result may come back JSON-serialized.
            return ((await function.InvokeAsync(new AIFunctionArguments(args)))?.ToString() ?? "").Trim('"');
        }

        var to = Address(Token());
        // send_message carries an approval question, so the agent asks before sending.
        Assert.NotNull(tools.Single(t => t.Name == "send_message").ApprovalQuestion);
        var sent = await Call("send_message", new() { ["to"] = to, ["subject"] = "From the assistant", ["body"] = "Hi" });
        // The reply names a 12-character lowercase hex message id and the Queued state.
        Assert.Matches("^Accepted as [0-9a-f]{12} — Queued\\.$", sent);

        // A message sent by the tool is filed under the Agent module. A null search is passed
        // explicitly so that every parameter is bound.
        Assert.Contains(to, await Call("list_messages", new() { ["state"] = "queued", ["module"] = "Agent", ["search"] = null }));
        Assert.StartsWith("Unknown state 'sideways'", await Call("list_messages", new() { ["state"] = "sideways", ["module"] = null, ["search"] = null }));
        // The day overview lists the subject of the message queued above.
        Assert.Contains("From the assistant", await Call("comms_overview", new() { ["period"] = "day" }));
    }
}
