using System;
using System.Collections.Generic;

namespace Ixrito.Markup;

/// <summary>
/// A name was registered twice with different CLR types — the one
/// situation that earns a remembered reason.
/// </summary>
public readonly record struct NameCollision(string Name, Type Existing, Type Incoming);

/// <summary>
/// The outcome of a registration pass: what landed, and what refused to.
/// A collision is not an exception — it is a value, returned so the caller
/// can decide what to do, and what to put on screen.
/// </summary>
public sealed record RegisterResult(
    IReadOnlyList<string> Registered,
    IReadOnlyList<NameCollision> Collisions);

/// <summary>
/// The markup is broken — the source text itself, or a type that could not
/// be resolved. A boot-time failure: the page does not come up.
/// </summary>
public sealed class MarkupException(string message, System.Exception? inner = null)
    : System.Exception(message, inner);
