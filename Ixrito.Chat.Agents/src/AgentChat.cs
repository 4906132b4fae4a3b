using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Ixrito.Chat.Storage;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace Ixrito.Chat.Agents;

/// <summary>
/// The agent backdrop — <c>Agent.AsAIAgent()</c> ([ADR-0010](../../doc/adrs/0010-microsoft-agent-framework-for-the-agents-backdrop.md)):
/// a tool-calling chat that streams <see cref="ChatDelta"/> like a plain chat.
/// In agent mode a model prompt is a conversation with tools bound to the thing it
/// is looking at — the page being edited, for one.
/// </summary>
public sealed class AgentChat
{
    // One-shot: the agent — and the tool closures it was built from — is made
    // for exactly the session that built it.
    private Channel<ChatDelta>? _events;
    private AIAgent _agent = null!;
    private ChatSkillsProvider? _skills;

    /// <summary>The skill provider the agent was built with, if any.</summary>
    internal ChatSkillsProvider? SkillsForTest => _skills;

    /// <summary>The event channel the wrapped tools narrate through.</summary>
    internal Channel<ChatDelta>? EventsForTest
    {
        get => _events;
        set => _events = value;
    }

    /// <summary>The tools the agent was bound from, narrating themselves through the
    /// host's sink (<see cref="Narrated"/>) — tests read them after
    /// <see cref="StreamAsync"/>.</summary>
    internal List<AIFunction> WrappedToolsForTest { get; } = [];

    /// <summary>
    /// Instances are made only through Create, which checks the endpoint and sets _agent.
    /// </summary>
    private AgentChat() { }

    /// <summary>Is <paramref name="baseUrl"/> a local model server? Loopback, a
    /// <c>.local</c> host, or a private-network IPv4 address. Agent mode is
    /// local-only, so a cloud account is refused outright.</summary>
    public static bool IsLocalEndpoint(string baseUrl)
    {
        // A relative or malformed URL is refused as not local.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        var host = uri.Host;
        if (uri.IsLoopback
            || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A host name that is neither loopback nor ".local" is not resolved. It counts as
        // non-local.
        if (!IPAddress.TryParse(host, out var address))
        {
            return false;
        }

        var b = address.GetAddressBytes();
        // Only IPv4 ranges are checked. A 16-byte IPv6 address that is not loopback returns false.
        return b.Length == 4
            && (b[0] == 10                                 // 10/8
                || (b[0] == 192 && b[1] == 168)            // 192.168/16
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)); // 172.16/12
    }

    /// <summary>Build an agent over <paramref name="tools"/>. <paramref name="model"/>
    /// is the endpoint's selected model — an agent is always the one active endpoint
    /// (ADR-0010), so there is no model catalog to consult. <paramref name="instructions"/>
    /// is the page-editing grounding (absent in a bare session). <paramref name="skills"/>
    /// is the skill tree ([ADR-0018](../../doc/adrs/0018-agent-skills-discovery-and-progressive-disclosure.md)),
    /// absent when it is disabled; its tools bind once. <paramref name="rag"/> is
    /// the typed RAG seam ([ADR-0021](../../doc/adrs/0021-rag-tool-contract-and-test-matrix.md)),
    /// absent if no host wires one.</summary>
    public static AgentChat Create(
        ModelEndpoint endpoint,
        string model,
        IReadOnlyList<AgentTool> tools,
        string? instructions = null,
        SkillMount? skills = null,
        Func<string, CancellationToken, Task<IReadOnlyList<RagHit>>>? rag = null,
        IAgentChatClientFactory? clients = null)
    {
        ArgumentNullException.ThrowIfNull(endpoint);

        // Agent mode is local-only: tools are never bound against a cloud model
        // (ADR-0010).
        if (!IsLocalEndpoint(endpoint.BaseUrl))
        {
            // This check runs before any tool is wrapped or any client is created, so a refused
            // endpoint leaves nothing half-built.
            throw new AgentPolicyException(
                $"agent mode is local-only — '{endpoint.BaseUrl}' is not a local model server. "
                + "Cloud accounts get plain chat; tools and agents run against the Spark.");
        }

        var agent = new AgentChat();
        var wrapped = new List<AITool>();
        foreach (var tool in tools)
        {
            // Wrapped, so the narration names WHICH tool ran — the facade pairs a start
            // with an end only when the names match (ADR-0011).
            var narrated = agent.Narrated(tool);
            // The same wrapped instance goes to the agent and to the test list, so tests observe
            // exactly what the agent calls.
            agent.WrappedToolsForTest.Add(narrated);
            wrapped.Add(narrated);
        }

        var innerClient = (clients ?? OpenAiAgentChatClients.Instance).Create(endpoint, model);

        // The context providers: the skill tree and the RAG seam, each when present.
        var providers = new List<AIContextProvider>();
        if (skills != null)
        {
            var provider = ChatSkillsProvider.Create(
                skills.ProjectRoots, skills.GlobalRoot, skills.EnabledFileSkills,
                [.. tools.Select(t => t.Name)], agent.NarrateProviderTool);
            agent._skills = provider;
            providers.Add(provider);
        }
        // This returns null when no rag delegate is given, so the provider is added only when a
        // host wires one. The 4 is passed through as given.
        var ragProvider = ChatRagProvider.Create(rag, 4);
        if (ragProvider != null)
        {
            providers.Add(ragProvider);
        }

        // The options form is needed only to attach context providers. Without any, the simpler
        // overload carries the same instructions and tools.
        if (providers.Count > 0)
        {
            // Instructions and tools fold into the chat options alongside the
            // context providers.
            agent._agent = innerClient.AsAIAgent(new ChatClientAgentOptions
            {
                ChatOptions = new ChatOptions { Instructions = instructions, Tools = [.. wrapped] },
                AIContextProviders = providers,
            });
        }
        else
        {
            agent._agent = innerClient.AsAIAgent(
                instructions: instructions,
                tools: wrapped);
        }

        return agent;
    }

    /// <summary>A provider's file tool, wrapped so the host narrates its call like any
    /// tool the agent was given.</summary>
    private AIFunction NarrateProviderTool(AIFunction function) =>
        new NarratedFunction(this, function, AgentTool.FromFunction(function));

    /// <summary>An <see cref="AIFunction"/> that narrates its invocation as a
    /// <see cref="ChatDelta"/> through the session's event channel: a running tool
    /// call and its outcome (truncated result, or the failure). The deltas are no-ops
    /// for a host that renders only text. A tool that is about to change the outside
    /// world — one carrying a <see cref="AgentTool.ApprovalQuestion"/> — asks first,
    /// and a refusal becomes the tool's result, so the model narrates the boundary
    /// instead of acting past it
    /// ([ADR-0026](../../doc/adrs/0026-tool-approval-hitl-across-the-two-hosts.md)).
    /// A rendered image in the result travels to the UI on the
    /// <see cref="ChatToolEvent"/>, and the model gets a marker in its place.</summary>
    private NarratedFunction Narrated(AgentTool tool) =>
        // A tool's own function rides through (a provider's file tool); a bare tool
        // is wrapped from its delegate.
        new(this, tool.Function ?? AIFunctionFactory.Create(tool.Implementation, tool.Name, tool.Description),
            tool);

    private sealed class NarratedFunction(AgentChat owner, AIFunction inner, AgentTool tool)
        : DelegatingAIFunction(inner)
    {
        protected override async ValueTask<object?> InvokeCoreAsync(
            AIFunctionArguments arguments, CancellationToken ct)
        {
            // The channel is read once per call. StreamAsync swaps _events per run and clears it
            // when the run ends, and a null channel just means no narration.
            var events = owner._events;
            var argsSummary = Summarize(arguments);
            if (tool.ApprovalQuestion is { } question)
            {
                // The question shows the tool name and the argument summary, which is cut to 60
                // characters, so the user can see what is about to run.
                var approval = new ChatApproval($"{question} ({tool.Name} {argsSummary})");
                if (events != null)
                {
                    await events.Writer.WriteAsync(new ChatDelta(null, null, null, approval), ct).ConfigureAwait(false);
                }

                // This blocks the tool call until the host resolves the approval. If no channel is
                // attached, nothing can show the question, so the call waits until cancellation.
                if (!await approval.Decision.WaitAsync(ct).ConfigureAwait(false))
                {
                    if (events != null)
                    {
                        await events.Writer.WriteAsync(new ChatDelta(
                            null, null, new ChatToolEvent(tool.Name, "denied by the user", ChatToolPhase.Failed),
                            null), ct).ConfigureAwait(false);
                    }

                    // The refusal is returned as the tool's result rather than thrown. The model
                    // then sees the boundary and carries on without the tool.
                    return "The user DENIED this tool call. Do not retry it; continue without it.";
                }
            }

            if (events != null)
            {
                await events.Writer.WriteAsync(new ChatDelta(
                    null, null, new ChatToolEvent(tool.Name, argsSummary, ChatToolPhase.Running),
                    null), ct).ConfigureAwait(false);
            }

            try
            {
                object? result;
                try
                {
                    result = await base.InvokeCoreAsync(arguments, ct).ConfigureAwait(false);
                }
                catch (ArgumentException e) when (MissingParameter(e.Message) is { } missing)
                {
                    // A single argument sent under another name is moved to the missing
                    // parameter and the call is made once more. With several arguments
                    // it cannot be told which one was meant, so the model is pointed at
                    // the parameter to send instead.
                    if (arguments.Count == 1 && !arguments.ContainsKey(missing))
                    {
                        result = await base.InvokeCoreAsync(
                            new AIFunctionArguments { [missing] = arguments.First().Value }, ct
                        ).ConfigureAwait(false);
                    }
                    else
                    {
                        if (events != null)
                        {
                            await events.Writer.WriteAsync(new ChatDelta(
                                null, null, new ChatToolEvent(
                                    tool.Name, $"missing '{missing}' — asked the model to retry",
                                    ChatToolPhase.Failed),
                                null), ct).ConfigureAwait(false);
                        }

                        // The missing argument becomes a result rather than an exception, so the
                        // model can correct the call within the same run.
                        return $"ERROR: the call was missing the required argument '{missing}'. "
                            + $"Call {tool.Name} again with '{missing}' set.";
                    }
                }

                var (resultText, image) = ShapeResult(result);

                if (events != null)
                {
                    await events.Writer.WriteAsync(new ChatDelta(
                        null, null, new ChatToolEvent(tool.Name, Trim(resultText, 80),
                            ChatToolPhase.Completed, image), null), ct).ConfigureAwait(false);
                }

                // The picture goes to the host on the event; the model gets the words
                // plus a marker — its conversation history must stay text (ADR-0032).
                return image is null
                    ? resultText
                    : resultText + " [the rendered image is shown to the user]";
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                if (events != null)
                {
                    await events.Writer.WriteAsync(new ChatDelta(
                        null, null, new ChatToolEvent(tool.Name, e.Message, ChatToolPhase.Failed),
                        null), ct).ConfigureAwait(false);
                }

                // The exception is rethrown after being reported, so the agent framework still
                // handles the failure itself.
                throw;
            }
        }
    }

    /// <summary>Shape any result into the model-facing TEXT plus any rendered image.
    /// A list of <see cref="AIContent"/> gives its text parts and its first image;
    /// a JSON result gives its <c>{type:"text"}</c> parts, with the first
    /// <c>{type:"image"}</c> data object, wherever it sits, captured and left out of
    /// the text; any other result is its own <c>ToString</c>.</summary>
    internal static (string Text, byte[]? Image) ShapeResult(object? result)
    {
        var text = result?.ToString() ?? "";
        // A parsed content list first: the image is taken out of it, and the text
        // parts are what the model sees.
        if (result is IEnumerable<AIContent> parts)
        {
            byte[]? partImage = null;
            var partTexts = new List<string>();
            foreach (var part in parts)
            {
                if (part is TextContent t)
                {
                    partTexts.Add(t.Text);
                }
                else if (part is DataContent d
                    && partImage == null
                    && d.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first image is kept. Later images in the same result are dropped,
                    // and so is any non-image data.
                    partImage = d.Data.ToArray();
                }
            }

            // A list with only an image still gives the model a non-empty text.
            return (partTexts.Count > 0 ? string.Join("\n", partTexts) : "(image)", partImage);
        }

        // Only a JSON payload can carry an "image" part to find.
        if (result is not JsonElement el)
        {
            return (text, null);
        }

        var content = new ImageScan { Texts = [] };
        Scan(el, ref content);
        // If no text parts are found, the model gets the raw JSON text. That text still contains
        // any base64 image data.
        var modelText = content.Texts.Count > 0 ? string.Join("\n", content.Texts) : text;
        return (modelText, content.Image);
    }

    /// <summary>Walk whatever JSON a result is: text parts are collected, and the
    /// first image part's data is captured and left out of the model-facing text.</summary>
    private static void Scan(JsonElement el, ref ImageScan content)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                if (el.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String)
                {
                    if (type.GetString() == "text" && el.TryGetProperty("text", out var part))
                    {
                        content.Texts.Add(part.GetString() ?? "");
                        // Returning here stops the walk from descending into a text part's own
                        // properties.
                        return;
                    }

                    // Once one image is captured, later image objects fall through and are walked
                    // like any other object.
                    if (type.GetString() == "image" && content.Image == null
                        && el.TryGetProperty("data", out var data))
                    {
                        try { content.Image = Convert.FromBase64String(data.GetString() ?? ""); }
                        catch (FormatException) { /* not base64 — a path or a url */ }
                        return;
                    }
                }

                foreach (var value in el.EnumerateObject())
                {
                    Scan(value.Value, ref content);
                }

                break;
            case JsonValueKind.Array:
                foreach (var item in el.EnumerateArray())
                {
                    Scan(item, ref content);
                }

                break;
        }
    }

    private struct ImageScan
    {
        public List<string> Texts;
        public byte[]? Image;
    }

    /// <summary>The missing <c>'name'</c> out of the platform's own parser's
    /// argument-missing exception text.</summary>
    internal static string? MissingParameter(string message)
    {
        const string marker = "required parameter '";
        var start = message.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }

        start += marker.Length;
        var end = message.IndexOf('\'', start);
        // Example: "…required parameter 'path' was…" gives "path". An empty name ('') or an
        // unclosed quote gives null, which leaves the exception uncaught.
        return end > start ? message[start..end] : null;
    }

    /// <summary>A tool call's arguments as <c>key: value</c> pairs, trimmed for
    /// display.</summary>
    internal static string Summarize(IEnumerable<KeyValuePair<string, object?>> arguments) =>
        Trim(string.Join(", ", arguments.Select(a => $"{a.Key}: {a.Value}")), 60);

    private static string Trim(string s, int max)
    {
        s = s.Replace('\n', ' ');
        // Trim works on UTF-16 length, so a cut can fall inside a surrogate pair.
        return s.Length > max ? s[..max] + "…" : s;
    }

    public async IAsyncEnumerable<ChatDelta> StreamAsync(
        ChatRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Unbounded, so a tool writing narration never waits on a slow reader while the agent run
        // is still in progress. A fresh channel for each call replaces any earlier one in _events.
        var events = Channel.CreateUnbounded<ChatDelta>();
        _events = events;
        using var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Images in a message travel as DataContent next to its text. Any role other than System
        // or Assistant is sent as User.
        var messages = request.Messages.Select(ToAiMessage).ToList();

        // Producer and consumer run concurrently: the producer forwards the
        // agent's text updates and closes the channel (with any failure) on
        // exit either way, so the read loop below always sees a terminated
        // channel and can simply surface the error.
        var producer = Task.Run(async () =>
        {
            try
            {
                await foreach (var update in _agent
                    .RunStreamingAsync(messages, cancellationToken: runCts.Token)
                    .ConfigureAwait(false))
                {
                    var text = update.Text;
                    if (!string.IsNullOrEmpty(text))
                    {
                        await events.Writer
                            .WriteAsync(new ChatDelta(text), runCts.Token)
                            .ConfigureAwait(false);
                    }
                }

                // A normal end completes the channel. Without this the read loop would wait
                // forever for more deltas.
                events.Writer.TryComplete();
            }
            catch (Exception ex)
            {
                // Completing with the exception makes ReadAllAsync rethrow it in the consumer, so
                // a model or tool failure reaches the caller instead of ending the stream
                // silently.
                events.Writer.TryComplete(ex);
            }
        }, ct);

        try
        {
            // The tools narrate through the channel DURING the run, so the read
            // loop is the only emitter on this stream.
            await foreach (var delta in events.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                yield return delta;
            }
        }
        finally
        {
            // Cleared before the producer is awaited, so a tool that is still running narrates
            // nothing more into a stream no consumer is reading.
            _events = null;
            // A consumer that stops early ends the run too, so nothing waits on it.
            runCts.Cancel();
            // The producer is awaited only after the read loop ends, and it never throws because
            // every failure goes into TryComplete. By then the channel has already surfaced any
            // error, so this await only makes sure the background run has finished before the
            // enumerator is disposed.
            await producer.ConfigureAwait(false);
        }

        // Sent only after the channel drained without an error. A failed run throws out of the
        // loop above and never reaches this line.
        yield return new ChatDelta(FinishReason: "stop");
    }

    private static Microsoft.Extensions.AI.ChatMessage ToAiMessage(Ixrito.Chat.ChatMessage m)
    {
        var role = m.Role switch
        {
            ChatRole.System => Microsoft.Extensions.AI.ChatRole.System,
            ChatRole.Assistant => Microsoft.Extensions.AI.ChatRole.Assistant,
            _ => Microsoft.Extensions.AI.ChatRole.User,
        };

        var parts = new List<AIContent> { new TextContent(m.Text) };
        foreach (var image in m.Images ?? [])
        {
            parts.Add(new DataContent(image.Data, image.MimeType));
        }

        return new Microsoft.Extensions.AI.ChatMessage(role, parts);
    }
}
