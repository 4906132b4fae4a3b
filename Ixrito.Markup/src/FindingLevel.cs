namespace Ixrito.Markup;

/// <summary>
/// Declares three finding levels; Error has the lowest underlying value.
/// </summary>
public enum FindingLevel
{
    Error,
    Warning,
    Info,
}
