using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Application.Relay;

/// Builds, and reads, a call's named arguments: an object whose every field was encoded against the <see cref="JsonTypeInfo{T}"/>
/// of the declared type it was read as. There is no untyped side of this -- a caller encodes against the type it has, the callee
/// decodes against the type it declared, and a disagreement is refused by <see cref="Read{T}"/> rather than guessed at.
public sealed class RelayArgs
{
    /// <summary>
    /// Built once from an empty builder, this is the object {} shared by every call that takes no
    /// arguments.
    /// </summary>
    public static JsonElement None { get; } = new RelayArgs().Build();

    private readonly ArrayBufferWriter<byte> _buffer = new();
    private readonly Utf8JsonWriter _writer;

    public RelayArgs()
    {
        _writer = new Utf8JsonWriter(_buffer);
        // The object is opened on construction and closed only by Build, so Add must come before
        // Build, and one builder builds once.
        _writer.WriteStartObject();
    }

    public RelayArgs Add<T>(string name, T value, JsonTypeInfo<T> type)
    {
        _writer.WritePropertyName(name);
        JsonSerializer.Serialize(_writer, value, type);
        return this;
    }

    public JsonElement Build()
    {
        _writer.WriteEndObject();
        _writer.Flush();
        // Clone detaches the element from the document, which is disposed at the end of this
        // scope; without it the returned element would read freed memory.
        using var document = JsonDocument.Parse(_buffer.WrittenMemory);
        return document.RootElement.Clone();
    }

    /// Reads one argument as the type the callee declared. A missing argument or one of the wrong shape is an
    /// <see cref="RelayArgumentException"/>.
    public static T Read<T>(JsonElement args, string name, JsonTypeInfo<T> type)
    {
        // Arguments that are not an object at all are reported as a missing argument, the same as
        // an absent name.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(name, out var value))
            throw new RelayArgumentException("argument '" + name + "' is missing");

        // Only JsonException is turned into a RelayArgumentException; a JSON null deserializes
        // without error and comes back as null.
        try { return JsonSerializer.Deserialize(value, type)!; }
        catch (JsonException e) { throw new RelayArgumentException($"argument '{name}' is not a {typeof(T).Name}: {e.Message}"); }
    }
}

/// Raised where an argument was not there to read, or was not the shape the callee declared it by.
public sealed class RelayArgumentException(string message) : Exception(message);
