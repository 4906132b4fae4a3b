namespace Ixrito.Markup;

/// <summary>
/// Declares relationship cardinalities and four ways a relationship may be stored.
/// </summary>
public enum EntityRelationshipKind
{
    ManyToOne,
    OneToMany,
    ManyToMany,
    OneToOne,
}

public enum EntityRelationshipStorage
{
    Reference,
    Embed,
    IdArray,
    Junction,
}
