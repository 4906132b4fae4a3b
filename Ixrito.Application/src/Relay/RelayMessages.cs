using System.Text.Json;

namespace Ixrito.Application.Relay;

/// <summary>
/// One request the host sends a module over the relay.
/// </summary>
/// <param name="Module">The module plugin the export was declared under.</param>
/// <param name="Port">The port import that named this call's dependency.</param>
/// <param name="Method">The operation, as the port's own method name.</param>
/// <param name="Environment">The synthetic environment this call runs in.</param>
/// <param name="Args">The request arguments.</param>
public sealed record RelayCall(
    string Module,
    string Port,
    string Method,
    string Environment,
    JsonElement Args);

/// <summary>
/// The module's answer to a <see cref="RelayCall"/>.
/// </summary>
/// <param name="Value">
/// What the export returned, when it returned one.
/// </param>
/// <param name="Fault">
/// The relay rejected the call, or the module failed.
/// </param>
public sealed record RelayReply(JsonElement? Value, RelayFault? Fault = null)
{
    /// <summary>Reply carrying the export's own, possibly null, result.</summary>
    public static RelayReply Of(JsonElement? value) => new(value);

    /// <summary>
    /// Value is null here just as in Of(null), so a failed reply is told apart from a null result
    /// only by Fault being non-null.
    /// </summary>
    public static RelayReply Failed(RelayFault fault) => new(Value: null, fault);
}

/// <summary>
/// A relay-layer failure, addressed by <see cref="Code"/>.
/// </summary>
public sealed record RelayFault(string Code, string Message, string? Type = null);

/// <summary>
/// Raised when a relay call fails; carries the <see cref="RelayFault"/> that describes it.
/// </summary>
public sealed class RelayException(RelayFault fault) : Exception(fault.Message)
{
    /// <summary>
    /// The base exception keeps only the message, so Code and Type are reachable only through this
    /// property.
    /// </summary>
    public RelayFault Fault { get; } = fault;

    /// <summary>
    /// Fault is read-only, so this always matches Fault.Code.
    /// </summary>
    public string Code => Fault.Code;
}
