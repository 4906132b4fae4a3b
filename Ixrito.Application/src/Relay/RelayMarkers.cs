namespace Ixrito.Application.Relay;

/// Marks an interface a building package declares a remote port as, so the build can generate the component's packaging
/// application from its declarations alone. The markers live here, not in the generator, so a package marks its interfaces with
/// a reference the ordinary compiler resolves and the generator reads back by name.
[AttributeUsage(AttributeTargets.Interface, Inherited = false)]
public sealed class RelayedAttribute(string module, Type json) : Attribute
{
    /// The module exposing this port.
    public string Module { get; } = module;

    /// The sealed <see cref="System.Text.Json.Serialization.JsonSerializerContext"/> the port's argument, result and stream-item
    /// types live in, so the generated application decodes them against it without naming their types.
    public Type Json { get; } = json;
}

/// Names a type a port declares a refusal by, so the generated proxy raises that exception rather than a wire failure.
/// Stacks with <see cref="RelayedAttribute"/>.
[AttributeUsage(AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
public sealed class RelayedExceptionAttribute(Type exception) : Attribute
{
    /// <summary>
    /// Consulted only for refusals the contract declares; any other fault still surfaces as a
    /// RelayException.
    /// </summary>
    public Type Exception { get; } = exception;
}
