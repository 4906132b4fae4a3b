namespace Ixrito.Markup;

// MarkupExceptions.cs is left out of the build: its NameCollision and RegisterResult repeat the
// fuller ones in ControlRegistry.cs, and its one other type is carried here unchanged.

/// <summary>
/// The markup is broken — the source text itself, or a type that could not
/// be resolved. A boot-time failure: the page does not come up.
/// </summary>
public sealed class MarkupException(string message, System.Exception? inner = null)
    : System.Exception(message, inner);
