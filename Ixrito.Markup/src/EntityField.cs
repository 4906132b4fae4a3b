namespace Ixrito.Markup;

/// <summary>
/// Declares where an entity attribute originates and nine kinds of entity field.
/// </summary>
public enum EntityAttributeOrigin
{
    Authored,
    Produced,
}

public enum EntityFieldKind
{
    Text,
    Number,
    Currency,
    Boolean,
    Date,
    Enum,
    Reference,
    Lines,
    Produced,
}
