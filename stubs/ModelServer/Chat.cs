// A plain stand-in for the model server, answering from its input, for running this project here: not a model.
// Chat completions: the answer is worked out from the request alone (no table of answers), then sent whole or
// as server-sent events, a word a chunk, in the OpenAI shape both of this project's clients read.

using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModelServer;

/// <summary>What the stand-in answers: text, or a call to one of the offered tools.</summary>
public sealed record Answer(string? Text, string? ToolName = null, string Arguments = "{}", string? ToolCallId = null);

public static class Chat
{
    public static async Task HandleAsync(HttpListenerContext context, JsonObject body, Options options)
    {
        var model = Http.Str(body["model"]) ?? "";
        if (!options.Models.Contains(model))
        {
            await Http.ErrorAsync(context, 404, $"The model `{model}` does not exist.", "model");
            return;
        }
        if (body["messages"] is not JsonArray { Count: > 0 } messages)
        {
            await Http.ErrorAsync(context, 400, "messages must be a non-empty array", "messages");
            return;
        }

        // Only the string "none" in tool_choice turns tools off; "required" or a named function,
        // which make the OpenAI API call a tool, are read as null here and change nothing.
        // Settings such as temperature are not read.
        var answer = Decide(messages.OfType<JsonObject>().ToList(), body["tools"] as JsonArray, Http.Str(body["tool_choice"]));
        var stream = body["stream"] is JsonValue s && s.TryGetValue<bool>(out var on) && on;
        var withUsage = body["stream_options"]?["include_usage"] is JsonValue u && u.TryGetValue<bool>(out var inc) && inc;
        Console.WriteLine($"[model-server] chat model={model} stream={stream} tools={(body["tools"] as JsonArray)?.Count ?? 0} → "
            + (answer.ToolName is { } t ? $"tool call {t} {answer.Arguments}" : $"text ({answer.Text!.Length} chars)"));

        var words = answer.Text is null ? [] : Regex.Matches(answer.Text, @"\s*\S+").Select(m => m.Value).ToList();
        // Token counts here are counts of whitespace-separated words, not the tokenizer tokens the
        // OpenAI API reports; a tool call adds one.
        var usage = new JsonObject
        {
            ["prompt_tokens"] = messages.OfType<JsonObject>().Sum(m => Words(Text(m))),
            ["completion_tokens"] = words.Count + (answer.ToolName is null ? 0 : 1),
        };
        usage["total_tokens"] = (int)usage["prompt_tokens"]! + (int)usage["completion_tokens"]!;
        // Unlike OpenAI's unique ids, this one is a hash of the request body, so the same request
        // always gets the same id.
        var id = "chatcmpl-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(body.ToJsonString())))[..24].ToLowerInvariant();
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var finish = answer.ToolName is null ? "stop" : "tool_calls";

        if (!stream)
        {
            var message = new JsonObject { ["role"] = "assistant", ["content"] = answer.Text };
            if (answer.ToolName is not null)
            {
                var call = ToolCall(answer, withId: true, answer.Arguments);
                call.Remove("index"); // only stream deltas carry it
                message["tool_calls"] = new JsonArray { call };
            }
            // There is only ever one choice, and finish_reason is never "length", since n and
            // max_tokens are not read.
            await Http.JsonAsync(context, 200, new JsonObject
            {
                ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
                ["choices"] = new JsonArray { new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = finish } },
                ["usage"] = usage,
            });
            return;
        }

        var response = context.Response;
        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.Headers["Cache-Control"] = "no-cache";
        response.SendChunked = true;
        var output = response.OutputStream;

        async Task SendAsync(JsonNode? delta, string? finishReason, JsonObject? withUsageBlock = null)
        {
            var chunk = new JsonObject { ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model };
            chunk["choices"] = delta is null
                ? new JsonArray()
                : new JsonArray { new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finishReason } };
            if (withUsageBlock is not null) chunk["usage"] = withUsageBlock;
            await output.WriteAsync(Encoding.UTF8.GetBytes("data: " + chunk.ToJsonString() + "\n\n"));
            await output.FlushAsync();
        }

        await SendAsync(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null);
        foreach (var word in words)
        {
            if (options.DelayMs > 0) await Task.Delay(options.DelayMs);
            await SendAsync(new JsonObject { ["content"] = word }, null);
        }
        if (answer.ToolName is not null)
        {
            // As real servers stream a call: its id and name first, then the arguments.
            await SendAsync(new JsonObject { ["tool_calls"] = new JsonArray { ToolCall(answer, withId: true, "") } }, null);
            await SendAsync(new JsonObject { ["tool_calls"] = new JsonArray { ToolCall(answer, withId: false, answer.Arguments) } }, null);
        }
        await SendAsync(new JsonObject(), finish);
        if (withUsage) await SendAsync(null, null, usage);
        await output.WriteAsync("data: [DONE]\n\n"u8.ToArray());
        await output.FlushAsync();
    }

    /// <summary>
    /// The answer to a conversation. Tool results at its end are quoted; otherwise, when tools are offered and
    /// the last user message names one, that tool is called; otherwise the question is echoed.
    /// </summary>
    public static Answer Decide(IReadOnlyList<JsonObject> messages, JsonArray? tools, string? toolChoice)
    {
        var start = messages.Count;
        while (start > 0 && Http.Str(messages[start - 1]["role"]) == "tool") start--;
        if (start < messages.Count)
        {
            var names = new Dictionary<string, string>();
            foreach (var call in messages.SelectMany(m => m["tool_calls"] as JsonArray ?? []).OfType<JsonObject>())
                if (Http.Str(call["id"]) is { } callId && Http.Str(call["function"]?["name"]) is { } name) names[callId] = name;
            var quotes = messages.Skip(start).Select(m =>
                $"The tool {names.GetValueOrDefault(Http.Str(m["tool_call_id"]) ?? "", "called")} answered: {Unquote(Text(m)).Trim()}");
            return new Answer(string.Join("\n", quotes));
        }

        var user = messages.LastOrDefault(m => Http.Str(m["role"]) == "user");
        var asked = user is null ? "" : Text(user).Trim();
        if (toolChoice != "none" && tools is { Count: > 0 })
        {
            var offered = tools.Select(t => Http.Str(t?["function"]?["name"])).OfType<string>().Where(n => n.Length > 0);
            var named = offered
                .Select(n => (Name: n, Match: Regex.Match(asked, $@"(?<![\w]){Regex.Escape(n)}(?![\w])", RegexOptions.IgnoreCase)))
                .Where(x => x.Match.Success)
                .OrderBy(x => x.Match.Index).ThenByDescending(x => x.Name.Length)
                .FirstOrDefault();
            // The call id is built from the message count and the tool name rather than being
            // random, so the same conversation gets the same id.
            if (named.Name is not null)
                return new Answer(null, named.Name, ArgumentsAfter(asked, named.Match.Index + named.Match.Length),
                    $"call_{messages.Count}_{named.Name}");
        }

        if (asked.Length == 0) return new Answer("You asked me nothing.");
        var images = user?["content"] is JsonArray parts ? parts.Count(p => Http.Str(p?["type"]) == "image_url") : 0;
        var shown = asked.Length > 400 ? asked[..400] + "…" : asked;
        return new Answer($"You asked: \"{shown}\"" + (images > 0 ? $" (with {images} image{(images == 1 ? "" : "s")})." : "."));
    }

    /// <summary>A JSON object written right after a tool's name (after spaces or a colon) is its arguments.</summary>
    private static string ArgumentsAfter(string text, int index)
    {
        while (index < text.Length && (char.IsWhiteSpace(text[index]) || text[index] is ':' or '(')) index++;
        if (index >= text.Length || text[index] != '{') return "{}";
        var bytes = Encoding.UTF8.GetBytes(text[index..]);
        try
        {
            var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { AllowTrailingCommas = true });
            reader.Read();
            reader.Skip();
            return JsonNode.Parse(bytes.AsSpan(0, (int)reader.BytesConsumed))!.ToJsonString();
        }
        catch (JsonException)
        {
            return "{}";
        }
    }

    private static JsonObject ToolCall(Answer answer, bool withId, string arguments)
    {
        var call = new JsonObject { ["index"] = 0 };
        if (withId)
        {
            call["id"] = answer.ToolCallId;
            call["type"] = "function";
        }
        call["function"] = withId
            ? new JsonObject { ["name"] = answer.ToolName, ["arguments"] = arguments }
            : new JsonObject { ["arguments"] = arguments };
        return call;
    }

    /// <summary>A message's text: its content string, or the text of its content parts.</summary>
    public static string Text(JsonObject message) => message["content"] switch
    {
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        JsonArray parts => string.Join("\n", parts.Where(p => Http.Str(p?["type"]) == "text").Select(p => Http.Str(p!["text"]) ?? "")),
        _ => "",
    };

    /// <summary>A tool result sent as a JSON string ("\"…\"") is quoted by its text.</summary>
    private static string Unquote(string text)
    {
        if (!text.StartsWith('"')) return text;
        try { return JsonSerializer.Deserialize<string>(text) ?? text; }
        catch (JsonException) { return text; }
    }

    private static int Words(string text) => Regex.Count(text, @"\S+");
}
