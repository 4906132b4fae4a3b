using System;
using System.Collections.Generic;

namespace Ixrito.Chat.OpenAI;

//ChatHttpException carries the raw status code plus a snippet of the response body.
//ChatModelNotServedException reports that the server does not serve the requested model, along with the models it does serve.
public sealed class ChatHttpException : Exception
{
    public ChatHttpException(int statusCode, string bodySnippet)
        : base($"the server answered {statusCode}" + (bodySnippet.Length == 0 ? "" : $": {bodySnippet}"))
    {
        StatusCode = statusCode;
        BodySnippet = bodySnippet;
    }

    public int StatusCode { get; }
    public string BodySnippet { get; }
}

public sealed class ChatModelNotServedException : Exception
{
    public ChatModelNotServedException(string model, IReadOnlyList<string> served) : base(Describe(model, served))
    {
        Model = model;
        Served = served;
    }

    public string Model { get; }
    public IReadOnlyList<string> Served { get; }

    /// <summary>
    /// The message joins the served names with commas, so an empty list leaves nothing after "it
    /// serves".
    /// </summary>
    private static string Describe(string model, IReadOnlyList<string> served) =>
        $"this server does not serve '{model}' — it serves {string.Join(", ", served)}";
}

//Raised when the stream stays silent for longer than the idle timeout.
public sealed class ChatTimeoutException : Exception
{
    /// <summary>
    /// The format "0" rounds to whole seconds, so an idle span of 1.6 seconds reads as "2s" and
    /// anything under half a second reads as "0s".
    /// </summary>
    public ChatTimeoutException(TimeSpan idle) : base($"the stream went quiet for {idle.TotalSeconds:0}s") { }
}
