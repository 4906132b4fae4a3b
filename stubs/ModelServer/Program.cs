// A plain stand-in for the model server, answering from its input, for running this project here: not a
// model (none can be had here) and not the product's server. It answers what this project's clients send:
//   - 019 OpenAiChatClient: GET {base}/models, streaming POST {base}/chat/completions;
//   - 016 OpenAiAgentChatClients (the OpenAI package under Microsoft.Extensions.AI): POST {base}/chat/completions,
//     streamed or not, with tools, and the tool results sent back;
//   - 020 RagRetriever: POST /api/embed (Ollama's shape), also /api/embeddings and {base}/embeddings.
// It listens on 127.0.0.1 only.
//
//   dotnet run --project stubs/ModelServer -- --port 8011 [--model <id>]... [--embed-model nomic-embed-text]
//       [--delay-ms 20]
//
// Point the programs at it with their own variables:
//   IXRITO_CHAT_ENDPOINT=http://127.0.0.1:8011/v1   IXRITO_EMBED_URL=http://127.0.0.1:8011
//
// What it answers (Chat.cs, Embeddings.cs): a chat's answer is built from its last user message ("You asked: …"),
// streamed a word at a time; when the request offers tools and that message names one of them, the answer is a
// call to that tool (its arguments the JSON object written right after the name, else {}); once the tool's
// result comes back, the answer quotes it. A model it does not list is refused with 404, as a real server does.
// An embedding is a hashed bag of the text's words, normalised, of the dimension nomic-embed-text has (768).

using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using ModelServer;

var options = Options.Parse(args);
if (options is null)
{
    Console.Error.WriteLine("usage: model-server-standin --port <port> [--model <id>]... [--embed-model <id>] [--delay-ms <ms>]");
    return 2;
}

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{options.Port}/");
listener.Start();
Console.WriteLine($"[model-server] listening on http://127.0.0.1:{options.Port}/ (chat base /v1; models {string.Join(", ", options.Models)}; embeddings {options.EmbedModel})");

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); listener.Stop(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => { if (listener.IsListening) listener.Stop(); };

while (!stop.IsCancellationRequested)
{
    HttpListenerContext context;
    try { context = await listener.GetContextAsync(); }
    catch (Exception) when (stop.IsCancellationRequested || !listener.IsListening) { break; }
    _ = Task.Run(() => Http.HandleAsync(context, options));
}

return 0;

namespace ModelServer
{
    public sealed record Options(int Port, IReadOnlyList<string> Models, string EmbedModel, int DelayMs)
    {
        public static Options? Parse(string[] args)
        {
            int? port = null;
            var models = new List<string>();
            var embed = "nomic-embed-text";
            var delay = 20;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port" when int.TryParse(args[i + 1], out var p) && p is > 0 and <= 65535: port = p; break;
                    case "--model": models.Add(args[i + 1]); break;
                    case "--embed-model": embed = args[i + 1]; break;
                    case "--delay-ms" when int.TryParse(args[i + 1], out var d) && d >= 0: delay = d; break;
                    default: return null;
                }
            }
            if (port is null || args.Length % 2 != 0) return null;
            return new Options(port.Value, models.Count > 0 ? models : ["stand-in"], embed, delay);
        }
    }

    public static class Http
    {
        public static async Task HandleAsync(HttpListenerContext context, Options options)
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            try
            {
                if (request.HttpMethod == "GET" && path.EndsWith("/models", StringComparison.Ordinal))
                {
                    Console.WriteLine($"[model-server] GET {path}");
                    var data = new JsonArray();
                    foreach (var id in options.Models)
                        data.Add(new JsonObject { ["id"] = id, ["object"] = "model", ["created"] = 0, ["owned_by"] = "stand-in" });
                    await JsonAsync(context, 200, new JsonObject { ["object"] = "list", ["data"] = data });
                    return;
                }
                if (request.HttpMethod != "POST")
                {
                    await ErrorAsync(context, 404, $"no such endpoint: {request.HttpMethod} {path}");
                    return;
                }

                JsonObject? body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    try { body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject; }
                    catch (System.Text.Json.JsonException) { body = null; }
                }
                if (body is null)
                {
                    await ErrorAsync(context, 400, "the request body is not a JSON object");
                    return;
                }

                if (path.EndsWith("/chat/completions", StringComparison.Ordinal))
                    await Chat.HandleAsync(context, body, options);
                else if (path is "/api/embed" or "/api/embeddings" || path.EndsWith("/embeddings", StringComparison.Ordinal))
                    await Embeddings.HandleAsync(context, path, body, options);
                else
                    await ErrorAsync(context, 404, $"no such endpoint: POST {path}");
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
            {
                // The caller went away mid-answer (a cancelled stream): nothing more to send.
            }
            finally
            {
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        public static string? Str(JsonNode? node) =>
            node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        public static async Task JsonAsync(HttpListenerContext context, int status, JsonNode body)
        {
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
        }

        /// <summary>An error in the OpenAI shape, which Ollama's clients read too.</summary>
        public static Task ErrorAsync(HttpListenerContext context, int status, string message, string? param = null)
        {
            Console.WriteLine($"[model-server] {status}: {message}");
            return JsonAsync(context, status, new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["message"] = message,
                    ["type"] = status == 404 ? "NotFoundError" : "BadRequestError",
                    ["param"] = param,
                    ["code"] = status,
                },
            });
        }
    }
}
