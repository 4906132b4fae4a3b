// A plain stand-in for the model server, answering from its input, for running this project here: not a model.
// Embeddings: a hashed bag of the text's words (each lower-cased word adds ±1 at the place its hash picks),
// normalised to length 1, of the dimension nomic-embed-text has. Texts sharing words come out close under cosine.
// Shapes: Ollama's POST /api/embed {model, input} → {embeddings: [[…]]} (what 020 RagRetriever sends), Ollama's
// older POST /api/embeddings {model, prompt} → {embedding: […]}, and OpenAI's {base}/embeddings.

using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModelServer;

public static class Embeddings
{
    /// <summary>nomic-embed-text's dimension, which a corpus indexed by it records.</summary>
    public const int Dimensions = 768;

    public static async Task HandleAsync(HttpListenerContext context, string path, JsonObject body, Options options)
    {
        var model = Http.Str(body["model"]) ?? "";
        if (model != options.EmbedModel)
        {
            await Http.ErrorAsync(context, 404, $"model \"{model}\" not found, try pulling it first", "model");
            return;
        }

        var inputs = (body[path == "/api/embeddings" ? "prompt" : "input"]) switch
        {
            JsonArray many => many.Select(Http.Str).OfType<string>().ToList(),
            var one when Http.Str(one) is { } text => [text],
            _ => null,
        };
        if (inputs is null)
        {
            await Http.ErrorAsync(context, 400, "input must be a string or an array of strings", "input");
            return;
        }
        Console.WriteLine($"[model-server] embed {path} model={model} texts={inputs.Count}");

        var vectors = inputs.Select(Vector).ToList();
        JsonNode answer = path switch
        {
            "/api/embed" => new JsonObject
            {
                ["model"] = model,
                ["embeddings"] = new JsonArray(vectors.Select(v => (JsonNode)Array(v)).ToArray()),
                ["prompt_eval_count"] = inputs.Sum(Words),
            },
            "/api/embeddings" => new JsonObject { ["embedding"] = Array(vectors.Count > 0 ? vectors[0] : Vector("")) },
            _ => new JsonObject
            {
                ["object"] = "list",
                ["data"] = new JsonArray(vectors.Select((v, i) => (JsonNode)new JsonObject
                    { ["object"] = "embedding", ["index"] = i, ["embedding"] = Array(v) }).ToArray()),
                ["model"] = model,
                ["usage"] = new JsonObject { ["prompt_tokens"] = inputs.Sum(Words), ["total_tokens"] = inputs.Sum(Words) },
            },
        };
        await Http.JsonAsync(context, 200, answer);
    }

    public static float[] Vector(string text)
    {
        var vector = new float[Dimensions];
        foreach (Match word in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+"))
        {
            var hash = Fnv1a(word.Value);
            vector[hash % Dimensions] += (hash & 0x80000000u) == 0 ? 1f : -1f;
        }
        var length = Math.Sqrt(vector.Sum(x => (double)x * x));
        if (length == 0)
        {
            vector[0] = 1f; // no words: still a unit vector, so cosine is defined
            return vector;
        }
        for (var i = 0; i < vector.Length; i++) vector[i] = (float)(vector[i] / length);
        return vector;
    }

    private static uint Fnv1a(string word)
    {
        var hash = 2166136261u;
        foreach (var b in Encoding.UTF8.GetBytes(word)) hash = (hash ^ b) * 16777619u;
        return hash;
    }

    private static JsonArray Array(float[] vector) => new(vector.Select(x => (JsonNode)JsonValue.Create(x)).ToArray());

    private static int Words(string text) => Regex.Count(text, @"\S+");
}
