using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Ixrito.Application.Relay;

/// Bridges a port's declared types to the sealed <see cref="JsonSerializerContext"/> of the component that declared them, so
/// the relay -- which knows no domain type -- can encode and decode against the type the port was declared in
/// without naming it. The building package supplies its own.
public static class RelayJsonTypes
{
    /// The context's metadata for <typeparamref name="T"/>, refusing a type it was not declared against -- which is a defect in
    /// the package, named rather than guessed at.
    public static JsonTypeInfo<T> Require<T>(JsonSerializerContext context) =>
        context.GetTypeInfo(typeof(T)) as JsonTypeInfo<T>
            ?? throw new InvalidOperationException($"{context.GetType().Name} has no metadata for {typeof(T).Name}; declare it with [JsonSerializable].");

    /// <summary>
    /// Encodes a stream's typed items to the <c>System.Text.Json</c> elements the wire carries -- one serialization per item,
    /// lazily, so encoding never holds more than the item it has just produced.
    /// </summary>
    public static async IAsyncEnumerable<JsonElement> Stream<T>(IAsyncEnumerable<T> items, JsonTypeInfo<T> type, [EnumeratorCancellation] CancellationToken ct)
    {
        // The token is passed through WithCancellation, so an item source that takes its own token
        // also sees the cancellation.
        await foreach (var item in items.WithCancellation(ct).ConfigureAwait(false))
            yield return JsonSerializer.SerializeToElement(item, type);
    }
}
