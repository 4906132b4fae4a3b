/*
 * Checks the OpenAI-compatible chat client and the tool-calling agent without a real model server.
 * OpenAiServer is handed to OpenAiChatClient as its HTTP handler and answers model listing and
 * streamed completions, so the tests see how the client assembles deltas and maps failures.
 * ToolCallingModel is both the agent's chat client and its client factory: its first turn calls a
 * tool named in the prompt, its second echoes the tool's result. AskAsync drives that loop,
 * approving or denying each approval request. The last tests gather tools contributed by composed
 * application hosts and call them with no arguments.
 */
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using BriraBex.Tests.Accounting;
using BriraBex.Tests.Communications;
using BriraBex.Tests.DataFactory;
using BriraBex.Tests.Monitor;
using Ixrito.Chat;
using Ixrito.Chat.Agents;
using Ixrito.Chat.Agents.Abstractions;
using Ixrito.Chat.OpenAI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using ChatMessage = Ixrito.Chat.ChatMessage;
using ChatRole = Ixrito.Chat.ChatRole;

namespace BriraBex.Tests.Chat;

/// <remarks>In the process-environment collection: the accounting boot reads IXRITO_PRODUCT/IXRITO_ENVIRONMENT.</remarks>
[Collection("process environment")]
public sealed class ModelClientTests(MongoFixture mongo) : IClassFixture<MongoFixture>
{
    /// <summary>Answers as an OpenAI-compatible server does: a model list, SSE chunks, 404 for a model it does not serve.</summary>
    private sealed class OpenAiServer : HttpMessageHandler
    {
        /// <summary>
        /// Each request as method, path and Authorization header, in arrival order.
        /// </summary>
        public readonly List<string> Seen = [];

        private static HttpResponseMessage Answer(HttpStatusCode status, string body, string type = "application/json") =>
            new(status) { Content = new StringContent(body, Encoding.UTF8, type) };

        /// <summary>
        /// One SSE event: a chat.completion.chunk whose single choice carries the given delta and
        /// finish reason, ended by a blank line; Chunk("{}", "stop") carries an empty delta with
        /// finish_reason stop.
        /// </summary>
        private static string Chunk(string delta, string? finish = null) =>
            "data: " + new JsonObject { ["object"] = "chat.completion.chunk", ["choices"] = new JsonArray(new JsonObject
            { ["index"] = 0, ["delta"] = JsonNode.Parse(delta), ["finish_reason"] = finish }) }.ToJsonString() + "\n\n";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen.Add($"{request.Method} {request.RequestUri!.AbsolutePath} {request.Headers.Authorization}");
            if (request.Method == HttpMethod.Get && request.RequestUri.AbsolutePath == "/v1/models")
                return Answer(HttpStatusCode.OK, """{"object":"list","data":[{"id":"qwen3","object":"model"},{"id":"llama3","object":"model"}]}""");
            // Every request other than the model list is read as a chat completion: llama3 fails
            // with 500, any model but qwen3 gets a 404 naming it, and qwen3 streams an echo of the
            // last message.
            var body = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!;
            var model = (string)body["model"]!;
            if (model == "llama3") return Answer(HttpStatusCode.InternalServerError, """{"error":{"message":"out of memory"}}""");
            if (model != "qwen3")
                return Answer(HttpStatusCode.NotFound, new JsonObject { ["error"] = new JsonObject
                    { ["message"] = $"The model `{model}` does not exist.", ["type"] = "NotFoundError", ["param"] = "model" } }.ToJsonString());
            Assert.True((bool)body["stream"]!);
            var said = (string)body["messages"]!.AsArray()[^1]!["content"]!;
            // The stream also holds a role-only chunk, a comment line ": keep-alive" the client
            // must skip, and the closing [DONE] marker.
            return Answer(HttpStatusCode.OK, Chunk("""{"role":"assistant"}""") + Chunk("""{"content":"You said: "}""")
                + ": keep-alive\n\n" + Chunk(new JsonObject { ["content"] = said }.ToJsonString()) + Chunk("{}", "stop") + "data: [DONE]\n\n",
                "text/event-stream");
        }
    }

    [Fact]
    public async Task OpenAi_client_lists_models_and_assembles_a_streamed_answer()
    {
        var server = new OpenAiServer();
        // BaseUrl carries the /v1/ prefix, so requests go to /v1/models and /v1/chat/completions,
        // each with the API key sent as a Bearer header.
        using var client = new OpenAiChatClient(new OpenAiClientOptions { BaseUrl = "http://127.0.0.1:8000/v1/", ApiKey = "sk-test" }, server);
        Assert.Equal(["qwen3", "llama3"], await client.ListModelsAsync(default));

        var deltas = new List<ChatDelta>();
        await foreach (var delta in client.StreamAsync(new ChatRequest("qwen3",
            [new ChatMessage(ChatRole.System, "Be brief."), new ChatMessage(ChatRole.User, "hello there")]), default))
            deltas.Add(delta);
        // Only the two content chunks carry text, so the deltas join into the prefix plus the
        // echoed user message.
        Assert.Equal("You said: hello there", string.Concat(deltas.Select(d => d.TextDelta)));
        Assert.Equal("stop", deltas[^1].FinishReason);
        Assert.Equal(["GET /v1/models Bearer sk-test", "POST /v1/chat/completions Bearer sk-test"], server.Seen);
    }

    [Fact]
    public async Task An_unserved_model_is_named_and_other_failures_keep_their_status()
    {
        using var client = new OpenAiChatClient(new OpenAiClientOptions { BaseUrl = "http://127.0.0.1:8000/v1" }, new OpenAiServer());
        // Drains the stream and drops the deltas, so an error from the server surfaces as an
        // exception.
        async Task Send(string model) { await foreach (var _ in client.StreamAsync(new ChatRequest(model, [new ChatMessage(ChatRole.User, "hi")]), default)) { } }

        var unserved = await Assert.ThrowsAsync<ChatModelNotServedException>(() => Send("gpt-9"));
        Assert.Equal("gpt-9", unserved.Model);
        // The served models match what the server's /v1/models lists, in the same order.
        Assert.Equal(["qwen3", "llama3"], unserved.Served);
        // A failure other than 404 keeps its status code and the server's error message.
        var failed = await Assert.ThrowsAsync<ChatHttpException>(() => Send("llama3"));
        Assert.Equal(500, failed.StatusCode);
        Assert.Contains("out of memory", failed.Message);
    }

    /// <summary>A model that calls the tool its prompt names, then answers with what the tool returned.</summary>
    private sealed class ToolCallingModel : IChatClient, IAgentChatClientFactory
    {
        /// <summary>
        /// Returns the same instance for every endpoint and model, so the agent always talks to
        /// this model.
        /// </summary>
        public IChatClient Create(ModelEndpoint endpoint, string model) => this;

        public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<Microsoft.Extensions.AI.ChatMessage> messages,
            ChatOptions? options = null, [EnumeratorCancellation] CancellationToken ct = default)
        {
            await Task.Yield();
            var last = messages.Last();
            // Second turn: once the last message carries a tool result, answer with text built
            // from it and end.
            if (last.Contents.OfType<FunctionResultContent>().FirstOrDefault() is { } result)
            {
                yield return new ChatResponseUpdate(Microsoft.Extensions.AI.ChatRole.Assistant, $"Tool said: {result.Result}");
                yield break;
            }
            // First turn: call the first offered tool whose name appears in the prompt, passing
            // customer ACME only when the prompt mentions ACME and no arguments otherwise.
            var tool = options!.Tools!.First(t => last.Text.Contains(t.Name));
            yield return new ChatResponseUpdate(Microsoft.Extensions.AI.ChatRole.Assistant,
                [new FunctionCallContent("call-1", tool.Name, last.Text.Contains("ACME") ? new Dictionary<string, object?> { ["customer"] = "ACME" } : [])]);
        }

        /// <summary>
        /// The non-streaming call gathers the streamed updates into one response.
        /// </summary>
        public Task<ChatResponse> GetResponseAsync(IEnumerable<Microsoft.Extensions.AI.ChatMessage> messages, ChatOptions? options = null, CancellationToken ct = default) =>
            GetStreamingResponseAsync(messages, options, ct).ToChatResponseAsync(ct);

        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    /// <summary>
    /// Runs one agent request over a loopback endpoint with a single tool, answering each approval
    /// request as it arrives; the 30-second token ends a run that stalls.
    /// </summary>
    private static async Task<List<ChatDelta>> AskAsync(AgentTool tool, string prompt, bool approve)
    {
        var agent = AgentChat.Create(new ModelEndpoint("http://127.0.0.1:8000/v1"), "qwen3", [tool], clients: new ToolCallingModel());
        var deltas = new List<ChatDelta>();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await foreach (var delta in agent.StreamAsync(new ChatRequest("qwen3", [new ChatMessage(ChatRole.User, prompt)]), timeout.Token))
        {
            deltas.Add(delta);
            if (delta.Approval is { } asked) { if (approve) asked.Approve(); else asked.Deny(); }
        }
        return deltas;
    }

    /// <summary>
    /// Tool phases and names in stream order, with text deltas left out.
    /// </summary>
    private static List<(ChatToolPhase, string)> Steps(List<ChatDelta> deltas) =>
        [.. deltas.Where(d => d.Tool is not null).Select(d => (d.Tool!.Phase, d.Tool.Name))];

    [Fact]
    public async Task An_agent_calls_a_read_only_tool_without_asking_and_answers_from_its_result()
    {
        var calls = new List<string>();
        var tool = new AgentTool("list_invoices", "Lists a customer's open invoices.",
            (Func<string, string>)(customer => { calls.Add(customer); return $"{customer}: INV-7 open, 1,200.00"; }));

        // The tool has no approval question, so it runs without an approval delta, going from
        // Running to Completed, and the answer text comes from the model's second turn.
        var deltas = await AskAsync(tool, "Run list_invoices for ACME", approve: false);
        Assert.Equal(["ACME"], calls);
        Assert.DoesNotContain(deltas, d => d.Approval is not null);
        Assert.Equal([(ChatToolPhase.Running, "list_invoices"), (ChatToolPhase.Completed, "list_invoices")], Steps(deltas));
        Assert.Equal("Tool said: ACME: INV-7 open, 1,200.00", string.Concat(deltas.Select(d => d.TextDelta)));
        Assert.Equal("stop", deltas[^1].FinishReason);
    }

    [Fact]
    public async Task An_agent_lists_invoices_without_naming_a_filter()
    {
        using var books = await Books.OpenAsync(mongo);
        var assembly = new AgentToolAssembly([.. books.Services.GetServices<IAgentToolSource>()]);
        // Tools come from the IAgentToolSource services the accounting host registers, with the
        // default policy enabling their contributed grants and no extra tools.
        var tools = assembly.Assemble(null, ChatToolPolicy.DefaultEnabledWith(assembly.ContributedGrants), []);
        // The prompt does not mention ACME, so list_invoices is called with no arguments and still
        // answers that no invoices match.
        var deltas = await AskAsync(tools.Single(t => t.Name == "list_invoices"), "Run list_invoices", approve: false);
        Assert.Equal("Tool said: No invoices match.", string.Concat(deltas.Select(d => d.TextDelta)));
    }

    [Fact]
    public async Task The_module_and_folder_list_tools_answer_a_call_without_their_optional_arguments()
    {
        await using var comms = await CommsHost.ComposeAsync(mongo.ConnectionString, bootOnly: true);
        await using var monitor = await MonitorHost.ComposeAsync(mongo.ConnectionString);
        await using var factory = await DataFactoryTests.ComposeAsync(mongo.ConnectionString, MongoFixture.NewDatabase("datafactory"));
        var assembly = new AgentToolAssembly([.. new[] { comms, monitor, factory }.SelectMany(sp => sp.GetServices<IAgentToolSource>())]);
        var folder = Directory.CreateTempSubdirectory("linked").FullName;
        // One linked folder passed with false, which the expected list_files answer shows as
        // read-only.
        var tools = assembly.Assemble(null, ChatToolPolicy.DefaultEnabledWith(assembly.ContributedGrants), new FolderToolset([(folder, false)]).Tools);

        foreach (var (name, answer) in new[] { ("list_messages", "No messages match."), ("list_alerts", "No alerts match."),
                     ("list_faults", "No open fault groups match."), ("list_files", folder + "/  (read-only)") })
            Assert.Equal("Tool said: " + answer, string.Concat((await AskAsync(tools.Single(t => t.Name == name), "Run " + name, approve: false)).Select(d => d.TextDelta)));
    }

    [Fact]
    public async Task A_tool_that_needs_approval_asks_and_a_refusal_never_runs_it()
    {
        var calls = new List<string>();
        // The fourth argument is the approval question, which makes this tool wait for the user's
        // answer.
        var tool = new AgentTool("send_invoice", "E-mails an invoice.",
            (Func<string, string>)(customer => { calls.Add(customer); return "sent"; }), "Send this invoice by e-mail?");

        var denied = await AskAsync(tool, "Please send_invoice to ACME", approve: false);
        Assert.Empty(calls);
        // The question shown is the tool's own, followed by the tool name and the arguments the
        // model passed.
        Assert.Equal("Send this invoice by e-mail? (send_invoice customer: ACME)", Assert.Single(denied, d => d.Approval is not null).Approval!.Question);
        // A denied call reports only a Failed phase, and the model's next turn sees the denial as
        // the tool's result.
        Assert.Equal([(ChatToolPhase.Failed, "send_invoice")], Steps(denied));
        Assert.StartsWith("Tool said: The user DENIED this tool call.", string.Concat(denied.Select(d => d.TextDelta)));

        var approved = await AskAsync(tool, "Please send_invoice to ACME", approve: true);
        Assert.Equal(["ACME"], calls);
        Assert.Equal("Tool said: sent", string.Concat(approved.Select(d => d.TextDelta)));

        // The same approval-needing tool on the public OpenAI endpoint is refused when the agent
        // is created, whereas AskAsync's loopback endpoint is accepted.
        Assert.Throws<AgentPolicyException>(() => AgentChat.Create(new ModelEndpoint("https://api.openai.com/v1"), "gpt", [tool], clients: new ToolCallingModel()));
    }
}
