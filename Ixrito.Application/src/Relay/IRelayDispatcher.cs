using System.Text.Json;

namespace Ixrito.Application.Relay;

/// <summary>
/// One module's answer to a relayed call.
/// </summary>
public interface IRelayDispatcher
{
    /// <summary>
    /// Module and Port identify which dispatcher answers a relayed call.
    /// </summary>
    string Module { get; }
    string Port { get; }
    IReadOnlyCollection<string> Methods { get; }
    bool IsStream(string method);

    /// <summary>
    /// Used for methods that IsStream reports false; returns one JSON result, or null when there is
    /// none.
    /// </summary>
    Task<JsonElement?> InvokeAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct);

    /// <summary>
    /// Used for methods that IsStream reports true; yields each JSON reply in turn.
    /// </summary>
    IAsyncEnumerable<JsonElement> StreamAsync(IServiceProvider services, string method, JsonElement args, CancellationToken ct);

    /// <summary>Map a dispatch failure to its wire fault.</summary>
    RelayFault Describe(Exception exception);
}
